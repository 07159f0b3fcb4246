using Avalonia.Controls;

namespace Cymevo.Launcher.App.Views;

/// <summary>
/// A terminal-state card with a heading, an optional detail line, a status panel and up to
/// three actions, so recovery is always front and centre.
/// </summary>
public partial class MessageView : UserControl
{
    /// <summary>
    /// Loads the paired markup; without this call the card shows nothing.
    /// </summary>
    public MessageView() => InitializeComponent();
}
