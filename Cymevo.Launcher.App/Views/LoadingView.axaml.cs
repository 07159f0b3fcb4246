using Avalonia.Controls;

namespace Cymevo.Launcher.App.Views;

/// <summary>
/// Ladeansicht: CymeVo-Mark (Assemble), LiveDot + Stage-Zeile,
/// darunter eine Fußzeile.
/// </summary>
public partial class LoadingView : UserControl
{
    /// <summary>
    /// Sets no DataContext; the bindings expect a LoadingViewModel from outside.
    /// </summary>
    public LoadingView() => InitializeComponent();
}
