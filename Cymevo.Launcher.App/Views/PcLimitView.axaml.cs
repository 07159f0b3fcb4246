using Avalonia.Controls;

namespace Cymevo.Launcher.App.Views;

/// <summary>The screen shown when this PC's count is used up.</summary>
public partial class PcLimitView : UserControl
{
    public PcLimitView()
    {
        InitializeComponent();
        // The view model arrives after construction, so the holder-count column layout is chosen
        // here.
        DataContextChanged += (_, _) =>
        {
            // With several holders, the topology takes the column widths 3*,72,2*.
            if (DataContext is ViewModels.PcLimitViewModel vm && vm.HasManyHolders)
                Diagram.ColumnDefinitions = new ColumnDefinitions("3*,72,2*");
        };
    }
}
