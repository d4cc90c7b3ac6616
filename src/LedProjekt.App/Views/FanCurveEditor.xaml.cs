/*
 * Draws an editable fan curve of temperature (x, 0–100 °C) against fan speed (y, 0–100 %) on
 * PlotCanvas and lets the user drag, add and remove points. Points come from ItemsSource as
 * CurvePointViewModel items; the control listens to the collection and to each item's property
 * changes and answers every change with Redraw, which rebuilds all canvas children and the
 * dot-to-point map from scratch. While a drag runs, _suppressRedrawDuringDrag blocks redraws from
 * those notifications and the mouse-move handler redraws itself. Every finished edit raises the
 * bubbling CurveChanged event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LedProjekt.App.ViewModels;

namespace LedProjekt.App.Views;

public partial class FanCurveEditor : UserControl
{
    /// <summary>
    /// Assigning a new source detaches the handlers from the old collection and its items before
    /// attaching them to the new one.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(FanCurveEditor),
            new FrameworkPropertyMetadata(null, OnItemsSourceChanged));
    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>
    /// Used as the curve stroke; when null, Redraw falls back to Accent, then the "Token.Hw.Fan"
    /// resource, then cyan.
    /// </summary>
    public static readonly DependencyProperty LineBrushProperty =
        DependencyProperty.Register(nameof(LineBrush), typeof(Brush), typeof(FanCurveEditor),
            new FrameworkPropertyMetadata(null, OnVisualParamChanged));
    public Brush? LineBrush
    {
        get => (Brush?)GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(FanCurveEditor),
            new FrameworkPropertyMetadata(null, OnVisualParamChanged));
    public Brush? Accent
    {
        get => (Brush?)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    /// <summary>
    /// When true, Redraw makes the dots ignore hit testing and attaches no mouse handlers, so
    /// points cannot be dragged or deleted.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(FanCurveEditor),
            new FrameworkPropertyMetadata(false, OnVisualParamChanged));
    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    /// <summary>
    /// Draws a dashed vertical guide at this temperature; CurrentPercent adds a dot only when this
    /// value is also set.
    /// </summary>
    public static readonly DependencyProperty CurrentTempCProperty =
        DependencyProperty.Register(nameof(CurrentTempC), typeof(double?), typeof(FanCurveEditor),
            new FrameworkPropertyMetadata(null, OnLiveMarkerChanged));
    public double? CurrentTempC
    {
        get => (double?)GetValue(CurrentTempCProperty);
        set => SetValue(CurrentTempCProperty, value);
    }

    public static readonly DependencyProperty CurrentPercentProperty =
        DependencyProperty.Register(nameof(CurrentPercent), typeof(double?), typeof(FanCurveEditor),
            new FrameworkPropertyMetadata(null, OnLiveMarkerChanged));
    public double? CurrentPercent
    {
        get => (double?)GetValue(CurrentPercentProperty);
        set => SetValue(CurrentPercentProperty, value);
    }

    /// <summary>
    /// Redraw clears every child, including the drag chip, so a redraw here during a drag would
    /// hide the chip until the next mouse move.
    /// </summary>
    private static void OnLiveMarkerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FanCurveEditor editor && !editor._suppressRedrawDuringDrag)
            editor.Redraw();
    }

    public static readonly RoutedEvent CurveChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(CurveChanged), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(FanCurveEditor));
    public event RoutedEventHandler CurveChanged
    {
        add => AddHandler(CurveChangedEvent, value);
        remove => RemoveHandler(CurveChangedEvent, value);
    }

    private void RaiseCurveChanged() =>
        RaiseEvent(new RoutedEventArgs(CurveChangedEvent, this));

    /// <summary>
    /// Remembers which collection has our handler attached, so it can be detached when the source
    /// changes or the control unloads.
    /// </summary>
    private INotifyCollectionChanged? _subscribedCollection;
    /// <summary>
    /// Non-null exactly while a drag is in progress; the move, release and lost-capture handlers
    /// all test it first.
    /// </summary>
    private CurvePointViewModel? _draggedPoint;
    private readonly List<INotifyPropertyChanged> _subscribedPoints = new();
    /// <summary>
    /// Rebuilt on every Redraw, so only dots from the latest drawing resolve to a point.
    /// </summary>
    private readonly Dictionary<Ellipse, CurvePointViewModel> _dotToPoint = new();
    /// <summary>
    /// Created on the first drag and reused afterwards.
    /// </summary>
    private Border? _dragChip;
    private TextBlock? _dragChipText;
    private bool _suppressRedrawDuringDrag;

    public FanCurveEditor()
    {
        InitializeComponent();
        Loaded += OnEditorLoaded;
        Unloaded += OnEditorUnloaded;
        // All screen positions derive from the canvas size, so a resize needs a full redraw.
        SizeChanged += (_, _) => Redraw();

        // Dot handlers mark their events handled, so a click on a dot does not also reach the
        // canvas mouse-down handler.
        PlotCanvas.MouseLeftButtonDown += OnCanvasMouseDown;
        PlotCanvas.MouseMove += OnCanvasMouseMove;
        PlotCanvas.MouseLeftButtonUp += OnCanvasMouseUp;
        PlotCanvas.LostMouseCapture += OnCanvasLostCapture;
    }

    /// <summary>
    /// Unloaded detaches every handler, so loading again must reattach them to the current
    /// ItemsSource.
    /// </summary>
    private void OnEditorLoaded(object sender, RoutedEventArgs e)
    {
        // Detaching first prevents a second subscription when OnItemsSourceChanged already
        // attached to the same collection.
        UnsubscribeCollection();
        if (ItemsSource is INotifyCollectionChanged namedSource)
        {
            _subscribedCollection = namedSource;
            namedSource.CollectionChanged += OnCollectionChanged;
        }
        SubscribePointItems(ItemsSource);
        Redraw();
    }

    private void OnEditorUnloaded(object sender, RoutedEventArgs e)
    {
        UnsubscribeCollection();
        SubscribePointItems(null);
    }

    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FanCurveEditor editor) return;

        editor.UnsubscribeCollection();
        if (e.NewValue is INotifyCollectionChanged namedSource)
        {
            editor._subscribedCollection = namedSource;
            namedSource.CollectionChanged += editor.OnCollectionChanged;
        }
        editor.SubscribePointItems(e.NewValue as IEnumerable);
        editor.Redraw();
    }

    private static void OnVisualParamChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FanCurveEditor editor) editor.Redraw();
    }

    /// <summary>
    /// Any change (add, remove, reset) re-subscribes all items wholesale instead of using the
    /// event's new and old item lists.
    /// </summary>
    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        SubscribePointItems(ItemsSource);
        Redraw();
    }

    /// <summary>
    /// Old subscriptions are dropped first, so repeated calls never stack handlers; passing null
    /// only detaches. Items without INotifyPropertyChanged are skipped.
    /// </summary>
    private void SubscribePointItems(IEnumerable? items)
    {
        foreach (var old in _subscribedPoints)
            old.PropertyChanged -= OnPointPropertyChanged;
        _subscribedPoints.Clear();

        if (items is null) return;
        foreach (var item in items)
        {
            if (item is INotifyPropertyChanged inpc)
            {
                inpc.PropertyChanged += OnPointPropertyChanged;
                _subscribedPoints.Add(inpc);
            }
        }
    }

    private void OnPointPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressRedrawDuringDrag) return;
        Redraw();
    }

    private void UnsubscribeCollection()
    {
        if (_subscribedCollection is not null)
        {
            _subscribedCollection.CollectionChanged -= OnCollectionChanged;
            _subscribedCollection = null;
        }
    }

    /// <summary>
    /// Drawing order sets the z-order: grid, area fill, curve, live marker, tick labels, then dots
    /// last so they sit on top; every element except the dots ignores hit testing so clicks reach
    /// the dots or the canvas.
    /// </summary>
    private void Redraw()
    {
        // Guards against a call before the XAML-named canvas has been connected.
        if (PlotCanvas is null) return;
        PlotCanvas.Children.Clear();
        _dotToPoint.Clear();
        double w = PlotCanvas.ActualWidth;
        double h = PlotCanvas.ActualHeight;
        // Before layout the size is zero, so the canvas is left empty.
        if (w <= 1 || h <= 1) return;

        // Example: with only Accent set, both the curve and the fill use Accent.
        Brush line = LineBrush ?? Accent ?? (TryFindResource("Token.Hw.Fan") as Brush) ?? Brushes.Cyan;
        Brush accent = Accent ?? LineBrush ?? line;
        Brush grid = (TryFindResource("Token.Border") as Brush)
                     ?? new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF));
        Brush dotFill = (TryFindResource("Token.Bg") as Brush) ?? Brushes.Black;

        // Three horizontal lines at 25, 50 and 75 %; for h = 200 they fall at y = 150, 100 and 50.
        for (int i = 1; i <= 3; i++)
        {
            double y = h - (i / 4.0) * h;
            PlotCanvas.Children.Add(MakeGridLine(0, w, y, y, grid));
        }
        for (int i = 1; i <= 3; i++)
        {
            double x = (i / 4.0) * w;
            PlotCanvas.Children.Add(MakeGridLine(x, x, 0, h, grid));
        }

        // Sorting by temperature makes the polyline run left to right.
        var ordered = OrderedPoints();
        if (ordered.Count == 0) return;

        var screenPoints = new List<Point>(ordered.Count);
        foreach (var pt in ordered)
        {
            // Example with w = 400, h = 200: a point at 40 °C / 30 % maps to x = 160, y = 200 − 60
            // = 140. Out-of-range values are pinned to the edge on screen only; the model keeps
            // them.
            double xs = Math.Clamp(pt.TempC, 0, 100) / 100.0 * w;
            double ys = h - Math.Clamp(pt.FanPercent, 0, 100) / 100.0 * h;
            screenPoints.Add(new Point(xs, ys));
        }

        // The polygon drops from the first and last curve points straight to the bottom edge,
        // closing the area under the curve.
        if (screenPoints.Count >= 2)
        {
            var fill = new Polygon { Fill = MakeAreaFill(accent), IsHitTestVisible = false };
            fill.Points.Add(new Point(screenPoints[0].X, h));
            foreach (var p in screenPoints) fill.Points.Add(p);
            fill.Points.Add(new Point(screenPoints[^1].X, h));
            PlotCanvas.Children.Add(fill);
        }

        if (screenPoints.Count >= 2)
        {
            var main = new Polyline { Stroke = line, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false };
            foreach (var p in screenPoints) main.Points.Add(p);
            PlotCanvas.Children.Add(main);
        }

        if (CurrentTempC is { } liveTemp)
        {
            double lx = Math.Clamp(liveTemp, 0, 100) / 100 * w;
            var vGuide = MakeGridLine(lx, lx, 0, h, line);
            vGuide.StrokeThickness = 1;
            vGuide.StrokeDashArray = new DoubleCollection { 3, 3 };
            vGuide.Opacity = 0.65;
            PlotCanvas.Children.Add(vGuide);

            if (CurrentPercent is { } livePct)
            {
                double ly = h - Math.Clamp(livePct, 0, 100) / 100 * h;
                var liveDot = new Ellipse { Width = 8, Height = 8, Fill = line, Opacity = 0.9, IsHitTestVisible = false };
                liveDot.ToolTip = $"Aktuell: {liveTemp:F0} °C → {livePct:F0} %";
                // Subtracting half the 8-pixel size centres the live dot on its position.
                Canvas.SetLeft(liveDot, lx - 4);
                Canvas.SetTop(liveDot, ly - 4);
                PlotCanvas.Children.Add(liveDot);
            }
        }

        Brush tickText = (TryFindResource("Token.Muted") as Brush)
                         ?? new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF));
        // Labels sit at 25, 50 and 75 °C, next to the vertical grid lines, 2 px right of each and
        // 13 px above the bottom.
        for (int t = 25; t <= 75; t += 25)
        {
            var label = new TextBlock
            {
                Text = $"{t}°",
                FontSize = 9,
                Foreground = tickText,
                Opacity = 0.8,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(label, t / 100.0 * w + 2);
            Canvas.SetTop(label, h - 13);
            PlotCanvas.Children.Add(label);
        }

        // screenPoints and ordered share indices, so each dot pairs with the point it was computed
        // from.
        for (int i = 0; i < screenPoints.Count; i++)
        {
            var p = screenPoints[i];
            var pt = ordered[i];
            var dot = new Ellipse { Width = 12, Height = 12, Fill = dotFill, Stroke = line, StrokeThickness = 2 };
            dot.Cursor = IsReadOnly ? Cursors.Arrow : Cursors.SizeAll;
            dot.IsHitTestVisible = !IsReadOnly;
            dot.ToolTip = $"{pt.TempC:F0} °C  ·  {pt.FanPercent:F0} %  (Linksklick zum Ziehen · Rechtsklick zum Löschen)";

            // Subtracting 6 centres the 12-pixel dot on its point.
            Canvas.SetLeft(dot, p.X - 6);
            Canvas.SetTop(dot, p.Y - 6);

            if (!IsReadOnly)
            {
                dot.MouseLeftButtonDown += OnDotMouseDown;
                dot.MouseRightButtonDown += OnDotRightClick;
            }
            _dotToPoint[dot] = pt;

            PlotCanvas.Children.Add(dot);
        }
    }

    /// <summary>
    /// Thin, pixel-snapped, non-clickable line; Redraw also uses it for the live guide and then
    /// overrides thickness and dash.
    /// </summary>
    private static Line MakeGridLine(double x1, double x2, double y1, double y2, Brush brush) => new()
    {
        X1 = x1,
        X2 = x2,
        Y1 = y1,
        Y2 = y2,
        Stroke = brush,
        StrokeThickness = 0.5,
        SnapsToDevicePixels = true,
        IsHitTestVisible = false
    };

    /// <summary>
    /// Items that are not CurvePointViewModel are ignored. List.Sort is not stable, so points with
    /// equal TempC have no guaranteed order.
    /// </summary>
    private List<CurvePointViewModel> OrderedPoints()
    {
        var result = new List<CurvePointViewModel>();
        if (ItemsSource is null) return result;
        foreach (var item in ItemsSource)
            if (item is CurvePointViewModel vm) result.Add(vm);
        result.Sort((a, b) => a.TempC.CompareTo(b.TempC));
        return result;
    }

    /// <summary>
    /// Vertical gradient from the accent colour at alpha 90 at the top of the filled area to fully
    /// transparent at its bottom; freezing makes the brush immutable.
    /// </summary>
    private static LinearGradientBrush MakeAreaFill(Brush accent)
    {
        Color c = ExtractColor(accent);
        var translucent = Color.FromArgb(90, c.R, c.G, c.B);
        var zero = Color.FromArgb(0, c.R, c.G, c.B);
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        brush.GradientStops.Add(new GradientStop(translucent, 0.0));
        brush.GradientStops.Add(new GradientStop(zero, 1.0));
        if (brush.CanFreeze) brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Solid brushes give their colour, gradient brushes their last stop, and any other brush a
    /// fixed fallback colour.
    /// </summary>
    private static Color ExtractColor(Brush b) => b switch
    {
        SolidColorBrush s => s.Color,
        GradientBrush g when g.GradientStops.Count > 0 => g.GradientStops[^1].Color,
        _ => Color.FromRgb(0x67, 0xE8, 0xF9)
    };

    /// <summary>
    /// Capture goes to the canvas, not the dot, since Redraw replaces every dot during the drag.
    /// Marking the event handled keeps it from reaching the canvas.
    /// </summary>
    private void OnDotMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (IsReadOnly) return;
        if (sender is not Ellipse dot) return;
        if (!_dotToPoint.TryGetValue(dot, out var pt)) return;

        _draggedPoint = pt;
        _suppressRedrawDuringDrag = true;
        PlotCanvas.CaptureMouse();
        ShowDragChip(pt);
        e.Handled = true;
    }

    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedPoint is null) return;
        if (PlotCanvas.ActualWidth <= 1 || PlotCanvas.ActualHeight <= 1) return;

        Point pos = e.GetPosition(PlotCanvas);
        double w = PlotCanvas.ActualWidth;
        double h = PlotCanvas.ActualHeight;

        // Cursor pixels map back to whole-number degrees and percent, the inverse of the mapping
        // in Redraw.
        double tempC = Math.Clamp(pos.X / w * 100.0, 0, 100);
        double percent = Math.Clamp(100.0 - pos.Y / h * 100.0, 0, 100);

        tempC = Math.Round(tempC);
        percent = Math.Round(percent);

        // The index comes from a freshly sorted list. Clamping to one degree past each neighbour
        // keeps the order and stops two points sharing a temperature; e.g. neighbours at 30 and 50
        // with the cursor at 62 °C give 49.
        var ordered = OrderedPoints();
        int index = ordered.IndexOf(_draggedPoint);
        if (index > 0) tempC = Math.Max(tempC, ordered[index - 1].TempC + 1);
        if (index >= 0 && index < ordered.Count - 1) tempC = Math.Min(tempC, ordered[index + 1].TempC - 1);

        _draggedPoint.TempC = tempC;
        _draggedPoint.FanPercent = percent;

        var dot = FindDotForPoint(_draggedPoint);
        if (dot is not null)
        {
            double xs = tempC / 100.0 * w;
            double ys = h - percent / 100.0 * h;
            Canvas.SetLeft(dot, xs - 6);
            Canvas.SetTop(dot, ys - 6);
        }

        // Redraw removes the chip with the rest of the canvas, so UpdateDragChip runs again
        // afterwards to put it back on top of the new dots; the flag is then restored so point
        // notifications stay ignored until release.
        UpdateDragChip(_draggedPoint, pos);
        _suppressRedrawDuringDrag = false;
        Redraw();
        _suppressRedrawDuringDrag = true;
        UpdateDragChip(_draggedPoint, pos);
    }

    /// <summary>
    /// _draggedPoint is cleared before ReleaseMouseCapture, so the LostMouseCapture that follows
    /// returns early and CurveChanged is raised only once per drag.
    /// </summary>
    private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_draggedPoint is null) return;
        _draggedPoint = null;
        _suppressRedrawDuringDrag = false;
        PlotCanvas.ReleaseMouseCapture();
        HideDragChip();
        Redraw();
        RaiseCurveChanged();
    }

    /// <summary>
    /// If capture is taken away by something else, the drag ends and the point stays where it was
    /// last moved.
    /// </summary>
    private void OnCanvasLostCapture(object sender, MouseEventArgs e)
    {
        if (_draggedPoint is null) return;
        _draggedPoint = null;
        _suppressRedrawDuringDrag = false;
        HideDragChip();
        Redraw();
        RaiseCurveChanged();
    }

    /// <summary>
    /// A double-click adds a point at the cursor, e.g. x = 100 on a 400-pixel canvas gives 25 °C.
    /// Only IList sources can grow; the explicit Redraw also covers lists that raise no collection
    /// events.
    /// </summary>
    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (IsReadOnly) return;
        if (e.ClickCount != 2) return;
        if (ItemsSource is not IList list) return;

        Point pos = e.GetPosition(PlotCanvas);
        double w = PlotCanvas.ActualWidth;
        double h = PlotCanvas.ActualHeight;
        double tempC = Math.Round(Math.Clamp(pos.X / w * 100, 0, 100));
        double percent = Math.Round(Math.Clamp(100 - pos.Y / h * 100, 0, 100));

        list.Add(new CurvePointViewModel { TempC = tempC, FanPercent = percent });
        Redraw();
        RaiseCurveChanged();
        e.Handled = true;
    }

    private void OnDotRightClick(object sender, MouseButtonEventArgs e)
    {
        if (IsReadOnly) return;
        if (sender is not Ellipse dot) return;
        if (!_dotToPoint.TryGetValue(dot, out var pt)) return;
        if (ItemsSource is not IList list) return;
        // At most two items left means deleting is refused, so the curve keeps a line segment.
        if (list.Count <= 2) return;

        list.Remove(pt);
        Redraw();
        RaiseCurveChanged();
        e.Handled = true;
    }

    /// <summary>
    /// The chip is built once and added to the canvas only when it is not already a child.
    /// </summary>
    private void ShowDragChip(CurvePointViewModel vm)
    {
        if (_dragChip is null)
        {
            _dragChipText = new TextBlock
            {
                Foreground = Brushes.White,
                FontFamily = new FontFamily("JetBrains Mono, Cascadia Code, Consolas"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };
            _dragChip = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x0A, 0x0B, 0x0D)),
                BorderBrush = (TryFindResource("Token.AccentSoftBd") as Brush) ?? Brushes.MediumPurple,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 3, 6, 3),
                Child = _dragChipText,
                IsHitTestVisible = false
            };
        }

        if (!PlotCanvas.Children.Contains(_dragChip))
            PlotCanvas.Children.Add(_dragChip);

        UpdateDragChip(vm, null);
    }

    /// <summary>
    /// Removing and re-adding moves the chip to the end of Children, drawing it above the dots. It
    /// anchors to the cursor when given, otherwise to the point, 28 px above and 10 px to the
    /// right.
    /// </summary>
    private void UpdateDragChip(CurvePointViewModel vm, Point? cursorOpt)
    {
        if (_dragChip is null || _dragChipText is null) return;

        _dragChipText.Text = $"{vm.TempC:F0} °C  ·  {vm.FanPercent:F0} %";
        if (PlotCanvas.Children.Contains(_dragChip))
            PlotCanvas.Children.Remove(_dragChip);
        PlotCanvas.Children.Add(_dragChip);

        double w = PlotCanvas.ActualWidth;
        double h = PlotCanvas.ActualHeight;
        double dotXs = Math.Clamp(vm.TempC, 0, 100) / 100.0 * w;
        double dotYs = h - (Math.Clamp(vm.FanPercent, 0, 100) / 100.0 * h);

        double anchorX = cursorOpt?.X ?? dotXs;
        double anchorY = (cursorOpt?.Y ?? dotYs) - 28;

        // Measuring now makes DesiredSize valid before the next layout pass.
        _dragChip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double chipW = _dragChip.DesiredSize.Width;

        double chipX = anchorX + 10;
        // Keeps the chip inside the canvas horizontally: with w = 300 and a chip 80 wide, an
        // anchor at 260 gives 270, clamped to 220; vertically it is only kept below the top edge.
        chipX = Math.Clamp(chipX, 0, Math.Max(0, w - chipW));
        double chipY = Math.Max(0, anchorY);

        Canvas.SetLeft(_dragChip, chipX);
        Canvas.SetTop(_dragChip, chipY);
    }

    private void HideDragChip()
    {
        if (_dragChip is not null && PlotCanvas.Children.Contains(_dragChip))
            PlotCanvas.Children.Remove(_dragChip);
    }

    /// <summary>
    /// Linear search by reference through the map built in the last Redraw; returns null once the
    /// dot is gone.
    /// </summary>
    private Ellipse? FindDotForPoint(CurvePointViewModel vm)
    {
        foreach (var kvp in _dotToPoint)
        {
            if (ReferenceEquals(kvp.Value, vm)) return kvp.Key;
        }
        return null;
    }
}
