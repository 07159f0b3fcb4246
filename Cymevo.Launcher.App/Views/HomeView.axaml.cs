/*
 * Configures the home view's card list, rendering each license card item with BuildCards and
 * laying the items out in the panel CreateContentPanel returns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Cymevo.Launcher.App.Design;

namespace Cymevo.Launcher.App.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        // Must run first, because it creates the named CardList control that the next lines
        // configure.
        InitializeComponent();
        // Each card is the panel BuildCards makes, bound to its LicenseCardViewModel.
        CardList.ItemTemplate = new FuncDataTemplate<ViewModels.LicenseCardViewModel>((_, _) => BuildCards());
        CardList.ItemsPanel = new FuncTemplate<Panel?>(CreateContentPanel);
    }
}
