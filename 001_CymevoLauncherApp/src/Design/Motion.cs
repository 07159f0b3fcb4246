using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;

namespace Cymevo.Launcher.App.Design;

/// <summary>The views' motion: the order an element enters in (<c>Motion.Enter</c>), the
/// appearance of a panel, and the easing the marks use.</summary>
public static class Motion
{
    public static readonly AttachedProperty<int> EnterProperty =
        AvaloniaProperty.RegisterAttached<Control, int>("Enter", typeof(Motion));

    public static readonly Easing EaseOut = new CubicEaseOut();

    public static int GetEnter(Control control) => control.GetValue(EnterProperty);

    public static void SetEnter(Control control, int order) => control.SetValue(EnterProperty, order);

    /// <summary>Shows a panel that appears from <paramref name="offset"/> pixels away.</summary>
    public static void Appear(Control panel, double offset)
    {
    }
}
