using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Cymevo.Launcher.App.Design;

/// <summary>The dark panel the screens put their content on (style class <c>panel</c>: fill,
/// corners and shadow come from the style). The panel brings its frame: a faint light hairline
/// along its rounded edge that keeps the dark panel crisp on the light ground.</summary>
public class PanelBorder : Border
{
    static PanelBorder()
    {
        // Defaults only, so a style or a view can still set its own edge.
        BorderBrushProperty.OverrideDefaultValue<PanelBorder>(Frame);
        BorderThicknessProperty.OverrideDefaultValue<PanelBorder>(new Thickness(1));
    }

    private static readonly IBrush Frame =
        new ImmutableSolidColorBrush(Color.Parse("#1FFFFFFF"));
}
