/*
 * Avalonia user control whose constructor only loads its layout from the paired AXAML markup.
 */
using Avalonia.Controls;

namespace Cymevo.Launcher.App.Views;

public partial class ManagePcsView : UserControl
{
	public ManagePcsView()
	{
		InitializeComponent();
	}
}
