using Avalonia;
using Avalonia.Controls;

namespace Cymevo.Launcher.App.Design;

/// <summary>The row of an install's steps: which is active, which failed, whether all are done.</summary>
public sealed class StepPipeline : Control
{
    public static readonly StyledProperty<int> ActiveProperty =
        AvaloniaProperty.Register<StepPipeline, int>(nameof(Active));

    public static readonly StyledProperty<int> FailedProperty =
        AvaloniaProperty.Register<StepPipeline, int>(nameof(Failed), -1);

    public static readonly StyledProperty<bool> CompleteProperty =
        AvaloniaProperty.Register<StepPipeline, bool>(nameof(Complete));

    public static readonly StyledProperty<bool> MovingProperty =
        AvaloniaProperty.Register<StepPipeline, bool>(nameof(Moving));

    public static readonly StyledProperty<double> StillSecondsProperty =
        AvaloniaProperty.Register<StepPipeline, double>(nameof(StillSeconds));

    public int Active
    {
        get => GetValue(ActiveProperty);
        set => SetValue(ActiveProperty, value);
    }

    public int Failed
    {
        get => GetValue(FailedProperty);
        set => SetValue(FailedProperty, value);
    }

    public bool Complete
    {
        get => GetValue(CompleteProperty);
        set => SetValue(CompleteProperty, value);
    }

    public bool Moving
    {
        get => GetValue(MovingProperty);
        set => SetValue(MovingProperty, value);
    }

    public double StillSeconds
    {
        get => GetValue(StillSecondsProperty);
        set => SetValue(StillSecondsProperty, value);
    }
}
