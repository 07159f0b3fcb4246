/*
 * Avalonia user control whose whole layout comes from its paired markup file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Cymevo.Launcher.App.Design;
using Cymevo.Launcher.App.ViewModels;
using Cymevo.Updater;

namespace Cymevo.Launcher.App.Views;

public partial class UpdateView : UserControl
{
    /// <summary>
    /// Loads the markup-defined content; without this call the control shows nothing.
    /// </summary>
    public UpdateView() => InitializeComponent();
}
