using System.Diagnostics;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Cymevo.Launcher.App.Design;

/// <summary>The views' motion: the order an element enters in (<c>Motion.Enter</c>), the
/// appearance of a panel, and the easing the marks use.</summary>
public static class Motion
{
    // -1 stands for "not set", so Enter="0" is a change too: the first element enters at once.
    public static readonly AttachedProperty<int> EnterProperty =
        AvaloniaProperty.RegisterAttached<Control, int>("Enter", typeof(Motion), -1);

    public static readonly Easing EaseOut = new CubicEaseOut();

    static Motion()
    {
        // The entrance plays on every attach, like the mark's assemble. The handler is taken off
        // first, so an order set twice still plays once.
        EnterProperty.Changed.AddClassHandler<Control>(static (control, _) =>
        {
            control.AttachedToVisualTree -= OnEnter;
            control.AttachedToVisualTree += OnEnter;
        });
    }

    public static int GetEnter(Control control) => control.GetValue(EnterProperty);

    public static void SetEnter(Control control, int order) => control.SetValue(EnterProperty, order);

    /// <summary>Shows a panel that appears from <paramref name="offset"/> pixels away.</summary>
    public static void Appear(Control panel, double offset) =>
        Play(panel, offset, TimeSpan.Zero, TimeSpan.FromMilliseconds(180));

    private static void OnEnter(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Elements enter 90 ms apart in their order, each rising 12 px as it fades in.
        if (sender is Control control && GetEnter(control) >= 0)
            Play(control, 12, TimeSpan.FromMilliseconds(90 * GetEnter(control)), TimeSpan.FromMilliseconds(420));
    }

    private static void Play(Control control, double offset, TimeSpan delay, TimeSpan duration)
    {
        // With motion off the element simply stands where it is.
        if (!MotionSettings.IsEnabled)
            return;

        // FillMode.Backward hides the element through its delay; once done, the animated values
        // give way to the element's own (opacity 1, no offset), which the last frame already shows.
        var animation = new Animation
        {
            Duration = duration,
            Delay = delay,
            Easing = EaseOut,
            FillMode = FillMode.Backward,
        };
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(0),
            Setters = { new Setter(Visual.OpacityProperty, 0.0), new Setter(TranslateTransform.YProperty, offset) },
        });
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(1),
            Setters = { new Setter(Visual.OpacityProperty, 1.0), new Setter(TranslateTransform.YProperty, 0.0) },
        });
        _ = animation.RunAsync(control);
    }

    /// <summary>The time a drawn control moves by. While its owner is in a window and motion is on,
    /// it redraws the owner about 30 times a second (when <c>moving</c> says so); otherwise it
    /// stands, and the owner draws its still picture.</summary>
    internal sealed class Clock
    {
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
        private readonly Stopwatch _watch = new();

        public Clock(Control owner, Func<bool>? moving = null)
        {
            _timer.Tick += (_, _) =>
            {
                if (owner.IsEffectivelyVisible && (moving?.Invoke() ?? true))
                    owner.InvalidateVisual();
            };
            owner.AttachedToVisualTree += (_, _) =>
            {
                if (!MotionSettings.IsEnabled)
                    return;
                _watch.Restart();
                _timer.Start();
            };
            owner.DetachedFromVisualTree += (_, _) =>
            {
                _timer.Stop();
                _watch.Reset();
            };
        }

        public bool IsRunning => _timer.IsEnabled;

        /// <summary>Where a pass of <paramref name="travel"/> seconds stands, from 0 to 1, in a
        /// cycle that then rests <paramref name="still"/> seconds; above 1 while it rests.</summary>
        public double Pass(double travel, double still) =>
            _watch.Elapsed.TotalSeconds % (travel + Math.Max(still, 0)) / travel;
    }
}
