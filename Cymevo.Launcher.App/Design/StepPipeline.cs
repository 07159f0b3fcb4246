using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Cymevo.Launcher.App.Design;

/// <summary>The row of an install's steps: which is active, which failed, whether all are done.
/// It draws the five steps of the update screen (check, download, verify, install, done), each
/// node centred over its label column and joined to the next. A done step is a lime disc with a
/// tick, the active one a ring with a lime core, a failed one an amber disc with a cross, a pending
/// one a dim ring; joins up to the step reached are lime. While <see cref="Moving"/>, a lime arc
/// turns once round the active step and rests <see cref="StillSeconds"/>.</summary>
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

    // UpdateViewModel.Steps always holds five steps, laid out below in five equal columns.
    private const int Count = 5;
    private const double Radius = 9;

    private readonly Motion.Clock _clock;

    static StepPipeline() =>
        AffectsRender<StepPipeline>(ActiveProperty, FailedProperty, CompleteProperty, MovingProperty);

    public StepPipeline() => _clock = new Motion.Clock(this, () => Moving);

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

    protected override Size MeasureOverride(Size availableSize) => new(0, 2 * Radius + 12);

    public override void Render(DrawingContext context)
    {
        var lime = this.FindResource("LimeBrush") as IBrush;
        var dim = this.FindResource("DashedLineBrush") as IBrush;
        var column = Bounds.Width / Count;
        var y = Bounds.Height / 2;
        Point Centre(int step) => new(column * (step + 0.5), y);

        // The same reading as the labels: a failed step is never active, and once complete every
        // step is done.
        var reached = Complete ? Count - 1 : Math.Clamp(Active, 0, Count - 1);
        for (var step = 0; step < Count - 1; step++)
            context.DrawLine(new Pen(step < reached ? lime : dim, 2),
                Centre(step) + new Vector(Radius + 4, 0), Centre(step + 1) - new Vector(Radius + 4, 0));

        for (var step = 0; step < Count; step++)
        {
            var centre = Centre(step);
            if (step == Failed && !Complete)
            {
                context.DrawEllipse(this.FindResource("WarnBrush") as IBrush, null, centre, Radius, Radius);
                var ink = new Pen(this.FindResource("InkBrush") as IBrush, 2, lineCap: PenLineCap.Round);
                context.DrawLine(ink, centre + new Vector(-3.5, -3.5), centre + new Vector(3.5, 3.5));
                context.DrawLine(ink, centre + new Vector(-3.5, 3.5), centre + new Vector(3.5, -3.5));
            }
            else if (Complete || step < reached)
            {
                context.DrawEllipse(lime, null, centre, Radius, Radius);
                var ink = new Pen(this.FindResource("LimeInkBrush") as IBrush, 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
                context.DrawGeometry(null, ink, new PolylineGeometry(
                    [centre + new Vector(-4, 0), centre + new Vector(-1, 3), centre + new Vector(4, -3)], false));
            }
            else if (step == reached)
            {
                context.DrawEllipse(null, new Pen(this.FindResource("OnPanelBrush") as IBrush, 2), centre, Radius, Radius);
                context.DrawEllipse(lime, null, centre, 4, 4);
                if (Moving)
                    DrawTurn(context, centre, lime);
            }
            else
            {
                context.DrawEllipse(null, new Pen(dim, 2), centre, Radius, Radius);
            }
        }
    }

    private void DrawTurn(DrawingContext context, Point centre, IBrush? brush)
    {
        // A quarter arc just outside the ring, from the top; with motion off it stands there.
        var turn = _clock.IsRunning ? Motion.EaseOut.Ease(Math.Min(_clock.Pass(1.1, StillSeconds), 1)) : 0;
        var start = 2 * Math.PI * turn - Math.PI / 2;
        var r = Radius + 4;
        Point At(double angle) => centre + new Vector(Math.Cos(angle), Math.Sin(angle)) * r;
        var arc = new StreamGeometry();
        using (var figure = arc.Open())
        {
            figure.BeginFigure(At(start), false);
            figure.ArcTo(At(start + Math.PI / 2), new Size(r, r), 0, false, SweepDirection.Clockwise);
            figure.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(brush, 2.5, lineCap: PenLineCap.Round), arc);
    }
}
