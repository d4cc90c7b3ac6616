/*
 * Draws a small line chart of a numeric series inside a WPF element, with an optional gradient
 * area under the line and a dot on the last value. ItemsSource is read into a list of doubles on
 * each render. If the source raises collection-change notifications, a weak handler invalidates
 * the visual again, moving the call to the UI thread when needed. OnRender scales the values so
 * the minimum sits on the bottom padded edge and, when the spread is at least 1, the maximum on
 * the top padded edge. It then builds frozen geometries for the fill and the stroke; in the
 * designer it draws only a flat placeholder line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace LedProjekt.App.Controls;

/// <summary>
/// Minimal, theme-agnostic sparkline. Uses <see cref="GlyphRun"/>-free
/// geometry so it works both at runtime and inside the XAML designer.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    /// <summary>
    /// Changing the source re-renders and moves the collection-change subscription from the old
    /// collection to the new one through OnItemsSourceChanged.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(
            nameof(ItemsSource),
            typeof(System.Collections.IEnumerable),
            typeof(Sparkline),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnItemsSourceChanged));

    /// <summary>
    /// Frozen fallback used when LineBrush is null, and the color source when ExtractColor cannot
    /// read a color from the brush.
    /// </summary>
    private static readonly SolidColorBrush DefaultLineBrush = CreateFrozen(
        Color.FromRgb(0x06, 0xB6, 0xD4));

    public static readonly DependencyProperty LineBrushProperty =
        DependencyProperty.Register(
            nameof(LineBrush),
            typeof(Brush),
            typeof(Sparkline),
            new FrameworkPropertyMetadata(
                DefaultLineBrush,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(
            nameof(StrokeThickness),
            typeof(double),
            typeof(Sparkline),
            new FrameworkPropertyMetadata(1.6, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// When true, a vertical gradient from 35% to 0% alpha of the line color fills the area between
    /// the line and the bottom edge.
    /// </summary>
    public static readonly DependencyProperty FillEnabledProperty =
        DependencyProperty.Register(
            nameof(FillEnabled),
            typeof(bool),
            typeof(Sparkline),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The dot is drawn only for a radius above zero.
    /// </summary>
    public static readonly DependencyProperty EndDotRadiusProperty =
        DependencyProperty.Register(
            nameof(EndDotRadius),
            typeof(double),
            typeof(Sparkline),
            new FrameworkPropertyMetadata(2.5, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Inner padding (px) around the plot area.
    /// </summary>
    public static readonly DependencyProperty PaddingProperty =
        DependencyProperty.Register(
            nameof(Padding),
            typeof(double),
            typeof(Sparkline),
            new FrameworkPropertyMetadata(4.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public System.Collections.IEnumerable ItemsSource
    {
        get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public Brush LineBrush
    {
        get => (Brush)GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public bool FillEnabled
    {
        get => (bool)GetValue(FillEnabledProperty);
        set => SetValue(FillEnabledProperty, value);
    }

    public double EndDotRadius
    {
        get => (double)GetValue(EndDotRadiusProperty);
        set => SetValue(EndDotRadiusProperty, value);
    }

    public double Padding
    {
        get => (double)GetValue(PaddingProperty);
        set => SetValue(PaddingProperty, value);
    }

    public Sparkline()
    {
        SnapsToDevicePixels = true;
        UseLayoutRounding = false;
    }

    /// <summary>
    /// CollectionChangedEventManager subscribes weakly, so the source collection does not keep this
    /// control alive through its handler; removing from the old value first leaves one handler on
    /// the current source.
    /// </summary>
    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var sparkline = (Sparkline)d;

        if (e.OldValue is System.Collections.Specialized.INotifyCollectionChanged oldNotify)
        {
            System.Collections.Specialized.CollectionChangedEventManager.RemoveHandler(
                oldNotify, sparkline.OnSourceCollectionChanged);
        }

        if (e.NewValue is System.Collections.Specialized.INotifyCollectionChanged newNotify)
        {
            System.Collections.Specialized.CollectionChangedEventManager.AddHandler(
                newNotify, sparkline.OnSourceCollectionChanged);
        }

        sparkline.InvalidateVisual();
    }

    /// <summary>
    /// Collection changes may arrive on a worker thread, but InvalidateVisual must run on the
    /// element's dispatcher, so off-thread notifications are queued with BeginInvoke.
    /// </summary>
    private void OnSourceCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (Dispatcher.CheckAccess())
        {
            InvalidateVisual();
        }
        else
        {
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }
    }

    /// <summary>
    /// Takes all available space, falling back to 120 by 36 on any axis that is unconstrained
    /// (infinite), such as inside a StackPanel.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) ? 120.0 : availableSize.Width;
        var height = double.IsInfinity(availableSize.Height) ? 36.0 : availableSize.Height;
        return new Size(width, height);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var dc = drawingContext;

        if (DesignerProperties.GetIsInDesignMode(this))
        {
            DrawDesignPlaceholder(dc);
            return;
        }

        var data = MaterializeData(ItemsSource);
        // A line needs two points; with one, stepX below would divide by Count - 1 = 0 and become
        // infinite.
        if (data.Count < 2)
        {
            return;
        }

        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // A negative padding is treated as zero. The line keeps the padding on the left and right,
        // so the end dot and caps stay inside the control.
        var pad = Math.Max(0, Padding);
        // plotW is the span between the left and right padding; plotH is the full height, and
        // vertical padding is applied inside the y formula instead.
        var plotW = Math.Max(1.0, w - pad * 2);
        var plotH = Math.Max(1.0, h);

        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        foreach (var v in data)
        {
            if (v < min) min = v;
            if (v > max) max = v;
        }

        // A spread below 1 is widened to 1 so flat series do not divide by zero: values all equal
        // to 5 put every point on the bottom padded edge, and values from 0.2 to 0.7 fill only
        // half the plot height.
        var range = Math.Max(1.0, max - min);
        // Width 120, padding 4 and five values give plotW = 112, stepX = 28 and x = 4, 32, 60, 88,
        // 116.
        var stepX = plotW / (data.Count - 1);

        var points = new Point[data.Count];
        for (var i = 0; i < data.Count; i++)
        {
            var x = pad + i * stepX;
            // Screen y grows downward, so the value is flipped: with height 36 and padding 4, the
            // minimum maps to y = 32 and, when range equals max - min, the maximum maps to y = 4.
            var y = plotH - pad - (data[i] - min) / range * (plotH - pad * 2);
            points[i] = new Point(x, y);
        }

        // The pen uses the brush as given, but the fill gradient and end dot need a single Color,
        // which ExtractColor supplies.
        var lineBrush = LineBrush ?? DefaultLineBrush;
        var strokeColor = ExtractColor(lineBrush);

        var figure = new PathFigure
        {
            StartPoint = points[0],
            IsClosed = false,
            IsFilled = false
        };

        for (var i = 1; i < points.Length; i++)
        {
            figure.Segments.Add(new LineSegment(points[i], isStroked: true));
        }

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();

        if (FillEnabled)
        {
            // The fill repeats the line's points as a separate closed figure, because the stroke
            // figure is left open and unfilled.
            var fillFigure = new PathFigure
            {
                StartPoint = points[0],
                IsClosed = true,
                IsFilled = true
            };

            for (var i = 1; i < points.Length; i++)
            {
                fillFigure.Segments.Add(new LineSegment(points[i], isStroked: true));
            }

            // These close the area down to the bottom corners with unstroked edges. The last
            // point's x equals pad + plotW, so the right edge drops straight down.
            fillFigure.Segments.Add(new LineSegment(new Point(pad + plotW, plotH), isStroked: false));
            fillFigure.Segments.Add(new LineSegment(new Point(pad, plotH), isStroked: false));

            var fillGeometry = new PathGeometry();
            fillGeometry.Figures.Add(fillFigure);
            fillGeometry.Freeze();

            // These points are relative to the fill geometry's bounds, so the fade runs from the
            // highest point of the line to the bottom edge.
            var gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };

            // An opacity of 0.35 gives alpha round(89.25) = 89 at the top, fading to 0.
            gradient.GradientStops = new GradientStopCollection
            {
                new GradientStop(WithOpacity(strokeColor, 0.35), 0.0),
                new GradientStop(WithOpacity(strokeColor, 0.0), 1.0)
            };
            gradient.Freeze();

            dc.DrawGeometry(gradient, null, fillGeometry);
        }

        var pen = new Pen(lineBrush, StrokeThickness)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };

        // Freeze throws when a pen cannot be frozen, for example with an animated brush, so
        // CanFreeze is checked first.
        if (pen.CanFreeze) pen.Freeze();

        dc.DrawGeometry(null, pen, geometry);

        // The dot uses the extracted color, not LineBrush, so a gradient line gets a solid dot in
        // its last stop's color.
        if (EndDotRadius > 0)
        {
            var endBrush = new SolidColorBrush(strokeColor);
            endBrush.Freeze();
            dc.DrawEllipse(endBrush, null, points[^1], EndDotRadius, EndDotRadius);
        }
    }

    private void DrawDesignPlaceholder(DrawingContext dc)
    {
        // Thin flat line so the control is visible in the XAML designer
        // without trying to evaluate live telemetry.
        var line = new Pen(new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF)), 1.0);
        if (line.CanFreeze) line.Freeze();
        var midY = ActualHeight / 2.0;
        dc.DrawLine(line, new Point(0, midY), new Point(ActualWidth, midY));
    }

    /// <summary>
    /// A source that already is an IReadOnlyList&lt;double&gt;, including double[] and
    /// List&lt;double&gt;, is returned itself, so OnRender reads the live collection; other
    /// IList&lt;double&gt; sources are copied.
    /// </summary>
    private static IReadOnlyList<double> MaterializeData(System.Collections.IEnumerable? source)
    {
        if (source is null)
        {
            return Array.Empty<double>();
        }

        if (source is IReadOnlyList<double> readOnly)
        {
            return readOnly;
        }

        if (source is double[] array)
        {
            return array;
        }

        if (source is IList<double> list)
        {
            return new List<double>(list);
        }

        var buffer = new List<double>();
        foreach (var item in source)
        {
            if (item is double d)
            {
                buffer.Add(d);
            }
            else if (item is float f)
            {
                buffer.Add(f);
            }
            else if (item is int i)
            {
                buffer.Add(i);
            }
            else if (item is IConvertible convertible)
            {
                try
                {
                    buffer.Add(convertible.ToDouble(CultureInfo.InvariantCulture));
                }
                catch
                {
                    // Skip non-numeric entries.
                }
            }
        }

        return buffer;
    }

    /// <summary>
    /// Solid brushes give their color and gradients their last stop's color; anything else,
    /// including a gradient with no stops, falls back to the default line color.
    /// </summary>
    private static Color ExtractColor(Brush brush)
    {
        return brush switch
        {
            SolidColorBrush solid => solid.Color,
            GradientBrush gradient when gradient.GradientStops.Count > 0 =>
                gradient.GradientStops[^1].Color,
            _ => DefaultLineBrush.Color
        };
    }

    /// <summary>
    /// Keeps RGB and sets alpha to opacity × 255, rounded and clamped, so opacities outside 0..1
    /// become 0 or 255.
    /// </summary>
    private static Color WithOpacity(Color c, double opacity)
    {
        return Color.FromArgb(
            (byte)Math.Clamp(Math.Round(opacity * 255.0), 0, 255),
            c.R,
            c.G,
            c.B);
    }

    private static SolidColorBrush CreateFrozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
