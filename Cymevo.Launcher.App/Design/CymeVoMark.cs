namespace Cymevo.Launcher.App.Design;

using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

// The CymeVo mark, drawn as four segments traced from the brand vectors. It scales
// at any size with no asset at any scale or density, and can play a subtle assemble
// motion when it appears.
public sealed class CymeVoMark : Control {
    public static readonly StyledProperty<string> EditionProperty =
        AvaloniaProperty.Register<CymeVoMark, string>(nameof(Edition), "Professional");

    public static readonly StyledProperty<bool> OnPanelProperty =
        AvaloniaProperty.Register<CymeVoMark, bool>(nameof(OnPanel));

    // Plays the assemble-in on attach: each shard slides in from its own side while
    // it fades in.
    public static readonly StyledProperty<bool> AssembleProperty =
        AvaloniaProperty.Register<CymeVoMark, bool>(nameof(Assemble));

    // Neutral segment fills: the dark grey on plain backgrounds, the light grey on a
    // panel. Accent segments take the edition colour.
    private static readonly IBrush Dark = new ImmutableSolidColorBrush(Color.Parse("#575759"));
    private static readonly IBrush Light = new ImmutableSolidColorBrush(Color.Parse("#D9DAD6"));

    public CymeVoMark() {
        // _parts must exist before UpdateBrushes, which indexes all four entries.
        _parts = Shapes.Select(shape => new Part(shape)).ToArray();
        foreach (var part in _parts)
            VisualChildren.Add(part);
        UpdateBrushes();
    }

    public string Edition {
        get => GetValue(EditionProperty);
        set => SetValue(EditionProperty, value);
    }

    public bool OnPanel {
        get => GetValue(OnPanelProperty);
        set => SetValue(OnPanelProperty, value);
    }

    public bool Assemble {
        get => GetValue(AssembleProperty);
        set => SetValue(AssembleProperty, value);
    }

    // Accent colour for an edition; unknown editions are neutral grey.
    public static Color EditionColor(string edition) {
        // A null or unrecognised edition falls to the discard arm and gets the same grey as
        // Compact.
        return edition switch {
            "Professional" => Color.Parse("#9CC028"),
            "Compact" => Color.Parse("#A3A8AB"),
            "ProfessionalReader" => Color.Parse("#C4782E"),
            "Student" => Color.Parse("#4F90BF"),
            _ => Color.Parse("#A3A8AB"),
        };
    }

    // The mark's four segments as path data in the brand vectors' coordinates.
    private const string Path1 = "m 6838.28,10408.53 c -132.01,-206.72 -321.8,-372.78 -546.73,-475.54 l -454.03,516.89 c -255.97,296.86 -551.99,296.01 -551.99,296.01 l -751.66,0.71 c -31.26,110.6 -48.33,227.12 -48.33,347.7 0,71.01 6.07,140.58 17.21,208.45 290.16,0 703.73,0 814.78,0 176,0 328.01,-128.02 328.01,-128.02 l 120.23,-109.99 316.19,-359.98 c 256.01,-296.86 552,-296.01 552,-296.01 z";
    private const string Path2 = "m 6173.23,9886 c -129.08,-43.92 -267.3,-68.12 -411.27,-68.12 -410.92,0 -776.25,194.41 -1009.72,496 285.75,0 660.43,0 765.28,0 176,0 328.01,-127.98 328.01,-127.98 z";
    private const string Path3 = "m 4658.22,11735.15 c 141.86,243.77 361.99,436.18 626.11,542.86 l 477.21,-543.28 c 256.01,-296.86 551.99,-295.98 551.99,-295.98 l 677.65,-0.67 c 30.51,-109.43 47.2,-224.61 47.2,-343.78 0,-86.82 -8.75,-171.59 -25.26,-253.54 -252.98,0 -524.4,0 -611.15,0 -176,0 -328.01,127.98 -328.01,127.98 l -120.23,110.04 -316.2,359.97 c -256.01,296.83 -551.99,295.98 -551.99,295.98 z";
    private const string Path4 = "m 5403.25,12319.28 c 113.85,33.27 234.11,51.47 358.71,51.47 412.75,0 779.53,-196.11 1012.86,-500.02 -273.51,0 -597.01,0 -693.28,0 -176,0 -328.01,128.02 -328.01,128.02 z";

    // The extent of the brand vectors.
    internal static readonly Rect ViewBox = new(4485.54, 9817.88, 2552.84, 2552.87);

    // Segment path data in drawing order.
    internal static readonly string[] PathData = [Path1, Path2, Path3, Path4];

    /// <summary>
    /// Static fields initialise in textual order, so PathData must stay declared above this line or
    /// the Select would run on null. The geometries are parsed once and shared by every instance.
    /// </summary>
    private static readonly Geometry[] Shapes = PathData
        .Select(StreamGeometry.Parse)
        .ToArray();

    private readonly Part[] _parts;

    static CymeVoMark() {
        // A change to either property both re-brushes the parts and redraws the mark.
        AffectsRender<CymeVoMark>(EditionProperty, OnPanelProperty);
        EditionProperty.Changed.AddClassHandler<CymeVoMark>((mark, _) => mark.UpdateBrushes());
        OnPanelProperty.Changed.AddClassHandler<CymeVoMark>((mark, _) => mark.UpdateBrushes());
    }

    protected override AutomationPeer OnCreateAutomationPeer() {
        // The brand mark is a decorative image: the wordmark carries the name.
        return new ControlAutomationPeer(this);
    }

    protected override Size MeasureOverride(Size availableSize) {
        // The mark is flat shapes: it takes all the room it is offered and scales
        // with it; no assets at any scale or density.
        foreach (var part in _parts)
            part.Measure(availableSize);

        return new Size(0, 0);
    }

    protected override Size ArrangeOverride(Size finalSize) {
        foreach (var part in _parts)
            part.Arrange(new Rect(finalSize));

        return finalSize;
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        // Without Assemble or with motion off, the parts show at once. The check runs on every
        // attach, so re-attaching replays the motion.
        if (!Assemble || !MotionSettings.IsEnabled)
            return;

        // Each shard slides in from its own side, fading in as it lands, staggered so
        // the four read as one assemble rather than swapping in.
        var sides = new[] { -1.0, 1.0, 1.0, -1.0 };
        // Delays run 0, 120, 240 and 360 ms, so the last part lands at 360 + 900 = 1260 ms.
        for (var index = 0; index < _parts.Length; index++) {
            // Bounds is often still empty on attach, so the larger of it and Width is used,
            // falling back to 64 when Width is unset. At 64 px each part starts 0.35 × 64 = 22.4
            // px off to its side.
            var travel = sides[index] * 0.35 * Math.Max(Bounds.Width, double.IsNaN(Width) ? 64.0 : Width);
            // FillMode.Both holds opacity 0 during each delay, so later parts stay hidden until
            // their turn, then keeps them at rest once done.
            var animation = new Animation {
                Duration = TimeSpan.FromMilliseconds(900),
                Delay = TimeSpan.FromMilliseconds(120 * index),
                Easing = Motion.EaseOut,
                FillMode = FillMode.Both,
            };
            animation.Children.Add(new KeyFrame {
                Cue = new Cue(0),
                Setters = { new Setter(OpacityProperty, 0.0), new Setter(TranslateTransform.XProperty, travel) },
            });
            animation.Children.Add(new KeyFrame {
                Cue = new Cue(1),
                Setters = { new Setter(OpacityProperty, 1.0), new Setter(TranslateTransform.XProperty, 0.0) },
            });
            // Each animation runs without being awaited, so all four start in this same pass.
            _ = animation.RunAsync(_parts[index]);
        }
    }

    private void UpdateBrushes() {
        var accent = new ImmutableSolidColorBrush(EditionColor(Edition));
        // Indices follow PathData order; reordering the paths changes which segments are accented.
        var neutral = OnPanel ? Light : Dark;
        // The first two segments stay neutral; the last two wear the edition colour.
        _parts[0].Fill = neutral;
        _parts[1].Fill = neutral;
        _parts[2].Fill = accent;
        _parts[3].Fill = accent;
        foreach (var part in _parts)
            part.InvalidateVisual();
    }

    private sealed class Part : Control {
        public Part(Geometry shape) { _shape = shape; }

        public IBrush? Fill { get; set; }

        private Geometry _shape;

        // The shape is scaled from the brand vectors' extent into the part's bounds, uniformly and
        // centred, so the four parts line up as one mark.
        public override void Render(DrawingContext context) {
            var scale = Math.Min(Bounds.Width / ViewBox.Width, Bounds.Height / ViewBox.Height);
            var offset = new Vector(Bounds.Width - ViewBox.Width * scale, Bounds.Height - ViewBox.Height * scale) / 2;
            using (context.PushTransform(Matrix.CreateTranslation(-ViewBox.X, -ViewBox.Y) * Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(offset)))
                context.DrawGeometry(Fill, null, _shape);
        }
    }
}
