using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Cymevo.Launcher.App.Design;

namespace Cymevo.Launcher.App.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Loads the markup; controls declared there exist only after this call.
    /// </summary>
    public HomeView() => InitializeComponent();
}
