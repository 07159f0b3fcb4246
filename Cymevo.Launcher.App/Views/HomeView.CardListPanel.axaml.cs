/*
 * Supplies HomeView with new Avalonia stack panels spaced 14 units apart.
 */
using Avalonia.Controls;

namespace Cymevo.Launcher.App.Views
{
    public partial class HomeView : UserControl
    {
        /// <summary>
        /// Each call returns a fresh, unshared panel.
        /// </summary>
        private static StackPanel CreateContentPanel()
        {
            return new StackPanel
            {
                Spacing = 14d
            };
        }
    }
}
