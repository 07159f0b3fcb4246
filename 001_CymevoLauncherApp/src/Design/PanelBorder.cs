using Avalonia.Controls;

namespace Cymevo.Launcher.App.Design;

/// <summary>The dark panel the screens put their content on (style class <c>panel</c>).</summary>
public class PanelBorder : Border
{
}
