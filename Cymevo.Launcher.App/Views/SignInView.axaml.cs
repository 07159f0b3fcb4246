/*
 * Code-behind for an Avalonia user control whose layout is defined in its paired markup.
 */
using Avalonia.Controls;

namespace Cymevo.Launcher.App.Views;

public partial class SignInView : UserControl
{
    /// <summary>
    /// Builds the control's visual tree from that markup when the view is created.
    /// </summary>
    public SignInView() => InitializeComponent();
}
