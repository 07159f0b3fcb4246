using Avalonia.Controls;

namespace Cymevo.Launcher.App.Views;

/// <summary>此電腦的次數已盡時的畫面。</summary>
public partial class PcLimitView : UserControl
{
    public PcLimitView()
    {
        InitializeComponent();
        // The view model arrives after construction, so the holder-count column layout is chosen
        // here.
        DataContextChanged += (_, _) =>
        {
            // 多台持有時，拓撲改用 3*,72,2* 的欄寬。
            if (DataContext is ViewModels.PcLimitViewModel vm && vm.HasManyHolders)
                Diagram.ColumnDefinitions = new ColumnDefinitions("3*,72,2*");
        };
    }
}
