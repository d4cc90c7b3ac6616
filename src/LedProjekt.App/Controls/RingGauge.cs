/*
 * Draws a value gauge as an open ring whose filled arc grows with Value between Min and Max, all
 * in OnRender with no template or child visuals. Every dependency property is registered with
 * AffectsRender, so any change to it triggers a fresh render. Each render draws the full track
 * arc, then a wider glow stroke and a gradient fill stroke along the same partial arc, then a text
 * block centered inside the ring. ComputeFraction maps the value to 0..1, BuildArc and PolarPoint
 * turn angles into frozen arc geometry, and MakeText builds the text; pens and brushes made during
 * a render are frozen before use.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace LedProjekt.App.Controls;

/// <summary>
/// Ring gauge with a gap at the bottom, a gradient fill tinted from the accent
/// color, and a centered numeric value + unit, label (+ optional subcaption).
/// </summary>
public sealed class RingGauge : FrameworkElement
{
    // Cached frozen brushes — built once per process.
    private static readonly SolidColorBrush DefaultAccent = CreateFrozen(Color.FromRgb(0x06, 0xB6, 0xD4));
    /// <summary>
    /// Created frozen before any instance exists, so one brush is shared by every gauge;
    /// DefaultAccent is also the default value of AccentProperty.
    /// </summary>
    private static readonly SolidColorBrush TrackBrush = CreateFrozen(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF));
    private static readonly SolidColorBrush FallbackText = CreateFrozen(Color.FromRgb(0xF4, 0xF4, 0xF5));
    private static readonly SolidColorBrush FallbackMuted = CreateFrozen(Color.FromArgb(0x73, 0xFF, 0xFF, 0xFF));

    private static readonly FontFamily UiFontFamily = new("Inter, Segoe UI Variable Display, Segoe UI");

    /// <summary>
    /// Only these two weights exist; MakeText maps SemiBold to the second and every other weight to
    /// the first.
    /// </summary>
    private static readonly Typeface TypefaceNormal = new(UiFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface TypefaceSemiBold = new(UiFontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(double),
            typeof(RingGauge),
            new FrameworkPropertyMetadata(
                0d,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// With the defaults Min 20 and Max 100, a Value of 60 fills half the arc; a Value at or below
    /// 20 draws no fill.
    /// </summary>
    public static readonly DependencyProperty MinProperty =
        DependencyProperty.Register(
            nameof(Min),
            typeof(double),
            typeof(RingGauge),
            new FrameworkPropertyMetadata(
                20d,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MaxProperty =
        DependencyProperty.Register(
            nameof(Max),
            typeof(double),
            typeof(RingGauge),
            new FrameworkPropertyMetadata(
                100d,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(
            nameof(Accent),
            typeof(Brush),
            typeof(RingGauge),
            new FrameworkPropertyMetadata(
                DefaultAccent,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(
            nameof(Label),
            typeof(string),
            typeof(RingGauge),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register(
            nameof(Unit),
            typeof(string),
            typeof(RingGauge),
            new FrameworkPropertyMetadata(
                "°C",
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SubProperty =
        DependencyProperty.Register(
            nameof(Sub),
            typeof(string),
            typeof(RingGauge),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(
            nameof(Thickness),
            typeof(double),
            typeof(RingGauge),
            new FrameworkPropertyMetadata(
                8d,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Share of the full circle the ring covers; OnRender clamps it to 0.05..1, so 0.78 leaves a
    /// gap of about 79 degrees at the bottom.
    /// </summary>
    public static readonly DependencyProperty ArcFractionProperty =
        DependencyProperty.Register(
            nameof(ArcFraction),
            typeof(double),
            typeof(RingGauge),
            new FrameworkPropertyMetadata(
                0.78d,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Min
    {
        get => (double)GetValue(MinProperty);
        set => SetValue(MinProperty, value);
    }

    public double Max
    {
        get => (double)GetValue(MaxProperty);
        set => SetValue(MaxProperty, value);
    }

    public Brush Accent
    {
        get => (Brush)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public string Sub
    {
        get => (string)GetValue(SubProperty);
        set => SetValue(SubProperty, value);
    }

    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    public double ArcFraction
    {
        get => (double)GetValue(ArcFractionProperty);
        set => SetValue(ArcFractionProperty, value);
    }

    public RingGauge()
    {
        // Both are turned off so the arcs and text keep their fractional positions instead of
        // being snapped to whole pixels.
        SnapsToDevicePixels = false;
        UseLayoutRounding = false;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Square-ish default; clamp to a constant preferred size when width/height
        // are unconstrained (Auto sizing) so the gauge has non-zero geometry.
        var width = double.IsInfinity(availableSize.Width) ? 116d : availableSize.Width;
        // With both sides unconstrained the gauge asks for 116 by 116; with a width of 200 and an
        // infinite height it asks for min(200, 116) = 116 square.
        var height = double.IsInfinity(availableSize.Height) ? 116d : availableSize.Height;
        var side = Math.Min(width, height);
        return new Size(side, side);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var dc = drawingContext;

        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0)
        {
            return;
        }

        var inDesignMode = DesignerProperties.GetIsInDesignMode(this);

        var thickness = Math.Max(1d, Thickness);
        // Thickness is subtracted so the stroke, which is centered on the path, stays inside the
        // square: size 116 and thickness 8 give radius 54, with the outer edge at 58.
        var radius = (size - thickness) / 2d;
        if (radius <= 0)
        {
            return;
        }

        // The center comes from each actual dimension, so a non-square arrangement keeps the ring
        // centered along the longer side.
        var center = new Point(ActualWidth / 2d, ActualHeight / 2d);

        // Ring with its gap centered at 6 o'clock (90° on screen).
        // The sweep runs clockwise, covering ArcFraction of the full circle.
        var fraction = Math.Clamp(ArcFraction, 0.05d, 1.0d);
        var arcDeg = 360d * fraction;
        var gapDeg = 360d - arcDeg;
        // With ArcFraction 0.78: arcDeg 280.8, gapDeg 79.2, startDeg 129.6 (lower left) and endDeg
        // 410.4 (lower right, past 360), so the gap is symmetric around 90 degrees.
        var startDeg = 90d + gapDeg / 2d;
        var endDeg = startDeg + arcDeg;

        // Track ring.
        var trackGeometry = BuildArc(center, radius, startDeg, endDeg);
        var trackPen = new Pen(TrackBrush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        if (trackPen.CanFreeze)
        {
            trackPen.Freeze();
        }
        // The track is drawn first over the whole sweep, so the fill and glow drawn later sit on
        // top of it.
        dc.DrawGeometry(null, trackPen, trackGeometry);

        // Filled arc + glow.
        var valueFraction = ComputeFraction();
        if (valueFraction > 0d)
        {
            // Worked example: Value 60 in 20..100 gives fraction 0.5, so valueEndDeg = 129.6 +
            // 280.8 * 0.5 = 270, the top of the ring.
            var valueEndDeg = startDeg + arcDeg * valueFraction;
            var fillGeometry = BuildArc(center, radius, startDeg, valueEndDeg);

            var accentBrush = Accent ?? DefaultAccent;
            // The gradient and glow need a single Color; for brushes other than solid or gradient
            // brushes this is the default accent color.
            var accentColor = ExtractColor(accentBrush);

            // Linear gradient across the fill, from a translucent accent to the
            // full accent color.
            var fillBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(WithOpacity(accentColor, 0.55), 0.0),
                    new GradientStop(accentColor, 1.0)
                }
            };
            // Start and end points are relative to the fill geometry's bounding box, so the
            // gradient runs diagonally across the filled arc, not the whole control.
            fillBrush.Freeze();

            var fillPen = new Pen(fillBrush, thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            if (fillPen.CanFreeze)
            {
                fillPen.Freeze();
            }

            // Glow: wider, semi-transparent stroke drawn under the fill stroke.
            var glowBrush = new SolidColorBrush(WithOpacity(accentColor, 0.35));
            glowBrush.Freeze();
            // Two units wider than the fill, so one unit of glow shows on each side of the fill
            // stroke and beyond its round caps.
            var glowPen = new Pen(glowBrush, thickness + 2d)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            if (glowPen.CanFreeze)
            {
                glowPen.Freeze();
            }

            // The order matters: the glow is drawn first so the opaque fill stroke covers its
            // middle and only the outer edges remain visible.
            dc.DrawGeometry(null, glowPen, fillGeometry);
            dc.DrawGeometry(null, fillPen, fillGeometry);
        }

        // Center label stack — value + unit, optional all-caps label and optional
        // muted subcaption, laid out from a measured total height so the block stays
        // vertically centered in the ring.
        // In the designer, a NaN value hides the text block; the ring still renders.
        if (inDesignMode && double.IsNaN(Value))
        {
            return;
        }

        // Looked up on each render from the element's resources, falling back to the built-in
        // brushes when the key is missing or is not a Brush.
        var textBrush = TryFindResourceBrush("Token.Text") ?? FallbackText;
        var mutedBrush = TryFindResourceBrush("Token.Muted") ?? FallbackMuted;

        const double valueEmSize = 22d;
        const double unitEmSize = 11d;
        const double labelEmSize = 10d;
        const double subEmSize = 10d;
        const double labelTracking = 0.06d;

        // Always one decimal digit with a period as separator, whatever the UI culture: 42 is
        // shown as 42.0.
        var valueText = Value.ToString("0.0", CultureInfo.InvariantCulture);
        var valueFormatted = MakeText(valueText, valueEmSize, FontWeights.SemiBold, textBrush, tabular: true);
        var unitFormatted = MakeText(Unit ?? string.Empty, unitEmSize, FontWeights.Normal, mutedBrush);

        // A label of only spaces still gets a line, while Sub below is skipped when it is empty or
        // whitespace.
        var labelUpper = (Label ?? string.Empty).ToUpperInvariant();
        var labelFormatted = string.IsNullOrEmpty(labelUpper)
            ? null
            : MakeText(labelUpper, labelEmSize, FontWeights.SemiBold, mutedBrush, tracking: labelTracking);

        var subFormatted = string.IsNullOrWhiteSpace(Sub)
            ? null
            : MakeText(Sub!, subEmSize, FontWeights.Normal, mutedBrush);

        // Vertical layout: value (+unit baseline) → optional label → optional sub.
        const double lineGap = 2d;
        const double subGap = 1d;
        // The value line counts only its own height; the unit is smaller and is placed inside that
        // line, so it adds nothing to the stack.
        var stackHeight = valueFormatted.Height
                          + (labelFormatted != null ? lineGap + labelFormatted.Height : 0d)
                          + (subFormatted != null ? subGap + subFormatted.Height : 0d);

        // Centers the block on the ring center, then lifts it two units.
        var y = center.Y - stackHeight / 2d - 2d;

        // The value and unit are centered as one run, separated by a two-unit gap that is used
        // again when placing the unit.
        var totalNumericWidth = valueFormatted.Width + 2d + unitFormatted.Width;
        var numericX = center.X - totalNumericWidth / 2d;
        dc.DrawText(valueFormatted, new Point(numericX, y));

        // Align the unit to the bottom of the value text.
        var unitY = y + (valueFormatted.Height - unitFormatted.Height) - 2d;
        dc.DrawText(unitFormatted, new Point(numericX + valueFormatted.Width + 2d, unitY));
        y += valueFormatted.Height;

        if (labelFormatted != null)
        {
            y += lineGap;
            dc.DrawText(labelFormatted, new Point(center.X - labelFormatted.Width / 2d, y));
            y += labelFormatted.Height;
        }

        if (subFormatted != null)
        {
            y += subGap;
            dc.DrawText(subFormatted, new Point(center.X - subFormatted.Width / 2d, y));
        }
    }

    private double ComputeFraction()
    {
        var min = Min;
        var max = Max;
        // An inverted or empty range (Max <= Min) or a NaN bound draws no fill rather than
        // dividing by zero or a negative span.
        if (double.IsNaN(min) || double.IsNaN(max) || max <= min)
        {
            return 0d;
        }

        // A NaN value is treated as Min, giving fraction 0, so no fill is drawn; values outside
        // the range are clamped to an empty or full arc.
        var v = double.IsNaN(Value) ? min : Value;
        var f = (v - min) / (max - min);
        return Math.Clamp(f, 0d, 1d);
    }

    private static PathGeometry BuildArc(Point center, double radius, double startDeg, double endDeg)
    {
        var start = PolarPoint(center, radius, startDeg);
        var end = PolarPoint(center, radius, endDeg);

        // The arc traces clockwise on screen from start to end. IsLargeArc is set
        // for arcs spanning more than 180°.
        var isLargeArc = Math.Abs(endDeg - startDeg) > 180d;

        var figure = new PathFigure
        {
            StartPoint = start,
            IsClosed = false,
            IsFilled = false
        };

        // An ArcSegment cannot draw a full circle when start and end coincide, so at ArcFraction
        // 1.0 the first half of the ring goes in a segment of its own.
        if (Math.Abs(endDeg - startDeg) >= 360d)
        {
            // For a full circle (start 90, end 450) this segment goes to 270, and the second
            // segment then closes the remaining half back to 90, with the large-arc flag cleared.
            figure.Segments.Add(new ArcSegment(PolarPoint(center, radius, startDeg + 180d), new Size(radius, radius),
                0d, false, SweepDirection.Clockwise, true));
            isLargeArc = false;
        }
        figure.Segments.Add(new ArcSegment(
            end,
            new Size(radius, radius),
            rotationAngle: 0d,
            isLargeArc,
            SweepDirection.Clockwise,
            isStroked: true));

        var pathGeometry = new PathGeometry();
        pathGeometry.Figures.Add(figure);
        // Frozen because a new geometry is built on every render and never changed afterward.
        pathGeometry.Freeze();
        return pathGeometry;
    }

    private static Point PolarPoint(Point center, double radius, double angleDeg)
    {
        // WPF Y is down-positive, so angleDeg is measured clockwise on screen from
        // the positive X-axis (3 o'clock).
        var rad = angleDeg * Math.PI / 180d;
        // Example with center (58, 58) and radius 54: 0 degrees gives (112, 58), 90 gives (58,
        // 112) at the bottom, and 270 gives (58, 4) at the top.
        return new Point(
            center.X + radius * Math.Cos(rad),
            center.Y + radius * Math.Sin(rad));
    }

    private FormattedText MakeText(
        string text,
        double emSize,
        FontWeight weight,
        Brush brush,
        bool tabular = false,
        double tracking = 0d)
    {
        var typeface = weight == FontWeights.SemiBold ? TypefaceSemiBold : TypefaceNormal;

        // Text is always laid out left to right with the invariant culture; the DPI scale of this
        // element is passed so the text is sized for its monitor.
        return new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            emSize,
            brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    private Brush? TryFindResourceBrush(string key)
    {
        try
        {
            // Any exception from the lookup becomes null, so the caller always ends up with a
            // fallback brush.
            return TryFindResource(key) as Brush;
        }
        catch
        {
            return null;
        }
    }

    private static Color ExtractColor(Brush brush)
    {
        if (brush is SolidColorBrush solid)
        {
            return solid.Color;
        }

        if (brush is GradientBrush gradient && gradient.GradientStops.Count > 0)
        {
            // For a gradient accent, the last stop's color is used; a gradient with no stops goes
            // on to the fallback below.
            return gradient.GradientStops[gradient.GradientStops.Count - 1].Color;
        }

        // Cyan fallback — matches DefaultAccent so glow/tint stays consistent.
        return DefaultAccent.Color;
    }

    private static Color WithOpacity(Color c, double opacity)
    {
        // The given opacity replaces the source alpha entirely: 0.55 becomes alpha 140 and 0.35
        // becomes 89, even when the accent itself is translucent.
        return Color.FromArgb(
            (byte)Math.Clamp(Math.Round(opacity * 255d), 0d, 255d),
            c.R,
            c.G,
            c.B);
    }

    private static SolidColorBrush CreateFrozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
