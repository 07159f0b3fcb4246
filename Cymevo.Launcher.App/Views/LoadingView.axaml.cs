using Avalonia.Controls;

namespace Cymevo.Launcher.App.Views;

/// <summary>
/// The loading view: the CymeVo mark (Assemble), LiveDot and the stage line,
/// with a footer below.
/// </summary>
public partial class LoadingView : UserControl
{
    /// <summary>
    /// Sets no DataContext; the bindings expect a LoadingViewModel from outside.
    /// </summary>
    public LoadingView() => InitializeComponent();
}
