/*
 * Backs a status tile that shows a labelled reading, its formatted value and peak, a history
 * series and an accent-colored icon. Value and Peak changes rewrite the read-only ValueDisplay and
 * PeakDisplay strings. Accent changes recolor the IconTile background and border and any Path
 * inside IconHost. Glyph changes parse path markup into a new Path assigned to IconContent. The
 * constructor runs all three updates once after InitializeComponent, because callbacks do not fire
 * for default values and the tile elements are only available after it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LedProjekt.App.Controls;

public partial class StatusTile : UserControl
{
    /// <summary>
    /// Frozen fallback accent, used when Accent is null and when ExtractColor cannot read a color
    /// from the brush.
    /// </summary>
    private static readonly SolidColorBrush DefaultAccent = CreateFrozen(
        Color.FromRgb(0x06, 0xB6, 0xD4));

    public static readonly DependencyProperty IconTemplateProperty =
        DependencyProperty.Register(
            nameof(IconTemplate),
            typeof(DataTemplate),
            typeof(StatusTile),
            new PropertyMetadata(null));

    public static readonly DependencyProperty IconContentProperty =
        DependencyProperty.Register(
            nameof(IconContent),
            typeof(object),
            typeof(StatusTile),
            new PropertyMetadata(null, OnIconContentChanged));

    /// <summary>
    /// Path markup string; each change rebuilds the icon through RegenerateGlyphIcon.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(
            nameof(Glyph),
            typeof(string),
            typeof(StatusTile),
            new PropertyMetadata(null, OnGlyphChanged));

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(
            nameof(Accent),
            typeof(Brush),
            typeof(StatusTile),
            new PropertyMetadata(DefaultAccent, OnAccentChanged));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(
            nameof(Label),
            typeof(string),
            typeof(StatusTile),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SubProperty =
        DependencyProperty.Register(
            nameof(Sub),
            typeof(string),
            typeof(StatusTile),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(double),
            typeof(StatusTile),
            new PropertyMetadata(0.0, OnValueChanged));

    /// <summary>
    /// PeakDisplay does not read Unit; it always appends a degree sign.
    /// </summary>
    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register(
            nameof(Unit),
            typeof(string),
            typeof(StatusTile),
            new PropertyMetadata("°C"));

    public static readonly DependencyProperty PeakProperty =
        DependencyProperty.Register(
            nameof(Peak),
            typeof(double),
            typeof(StatusTile),
            new PropertyMetadata(0.0, OnPeakChanged));

    public static readonly DependencyProperty HistoryProperty =
        DependencyProperty.Register(
            nameof(History),
            typeof(System.Collections.IEnumerable),
            typeof(StatusTile),
            new PropertyMetadata(null));

    /// <summary>
    /// Set only by UpdateValueDisplay; this default and the PeakDisplay default equal the text
    /// produced for a value and peak of 0.
    /// </summary>
    public static readonly DependencyProperty ValueDisplayProperty =
        DependencyProperty.Register(
            nameof(ValueDisplay),
            typeof(string),
            typeof(StatusTile),
            new PropertyMetadata("0.0"));

    public static readonly DependencyProperty PeakDisplayProperty =
        DependencyProperty.Register(
            nameof(PeakDisplay),
            typeof(string),
            typeof(StatusTile),
            new PropertyMetadata("peak 0.0°"));

    public DataTemplate? IconTemplate
    {
        get => (DataTemplate?)GetValue(IconTemplateProperty);
        set => SetValue(IconTemplateProperty, value);
    }

    public object? IconContent
    {
        get => GetValue(IconContentProperty);
        set => SetValue(IconContentProperty, value);
    }

    public string? Glyph
    {
        get => (string?)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public Brush? Accent
    {
        get => (Brush?)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Sub
    {
        get => (string)GetValue(SubProperty);
        set => SetValue(SubProperty, value);
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public double Peak
    {
        get => (double)GetValue(PeakProperty);
        set => SetValue(PeakProperty, value);
    }

    public System.Collections.IEnumerable? History
    {
        get => (System.Collections.IEnumerable?)GetValue(HistoryProperty);
        set => SetValue(HistoryProperty, value);
    }

    public string? ValueDisplay
    {
        get => (string?)GetValue(ValueDisplayProperty);
        private set => SetValue(ValueDisplayProperty, value);
    }

    public string? PeakDisplay
    {
        get => (string?)GetValue(PeakDisplayProperty);
        private set => SetValue(PeakDisplayProperty, value);
    }

    public StatusTile()
    {
        InitializeComponent();
        UpdateValueDisplay();
        UpdatePeakDisplay();
        UpdateIconTileBrushes();
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StatusTile tile)
        {
            tile.UpdateValueDisplay();
        }
    }

    private static void OnPeakChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StatusTile tile)
        {
            tile.UpdatePeakDisplay();
        }
    }

    private static void OnAccentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StatusTile tile)
        {
            tile.UpdateIconTileBrushes();
        }
    }

    private static void OnGlyphChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StatusTile tile)
        {
            tile.RegenerateGlyphIcon();
        }
    }

    private static void OnIconContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Intentionally empty: when the caller supplies their own content we
        // don't try to recolor it.
    }

    private void UpdateValueDisplay()
    {
        // One decimal with the invariant culture, so the separator is always a dot: 42.345 becomes
        // "42.3".
        ValueDisplay = Value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    private void UpdatePeakDisplay()
    {
        // For example, Peak 87.96 gives "peak 88.0°".
        PeakDisplay = $"peak {Peak.ToString("0.0", CultureInfo.InvariantCulture)}°";
    }

    private void UpdateIconTileBrushes()
    {
        // When either element is unavailable, nothing is recolored.
        if (IconTile is null || IconHost is null)
        {
            return;
        }

        var accent = Accent ?? DefaultAccent;
        var strokeColor = ExtractColor(accent);

        // Background: 13% alpha of accent.
        var bg = new SolidColorBrush(WithOpacity(strokeColor, 0.13));
        // An opacity of 0.13 × 255 = 33.15, rounded to alpha 33; the brush is frozen before it is
        // assigned.
        bg.Freeze();
        IconTile.Background = bg;

        // Border: 30% alpha of accent, 1px.
        var border = new SolidColorBrush(WithOpacity(strokeColor, 0.30));
        border.Freeze();
        IconTile.BorderBrush = border;
        IconTile.BorderThickness = new Thickness(1.0);

        // If the inner content is a Path we recolor its Fill/Stroke so the
        // entire glyph paints in the accent. For arbitrary content (e.g. an
        // Image) we leave it alone — callers control those themselves.
        if (IconHost.Content is System.Windows.Shapes.Path path)
        {
            // The accent brush is assigned as given, so a gradient accent paints the glyph with
            // the gradient, while the tile background and border use only its extracted color.
            path.Fill = accent;
            path.Stroke = accent;
        }
    }

    /// <summary>
    /// Parses Glyph as path markup into a 15 by 15 uniformly stretched Path painted in the current
    /// accent; markup that Geometry.Parse rejects with a FormatException clears IconContent
    /// instead.
    /// </summary>
    private void RegenerateGlyphIcon()
    {
        if (string.IsNullOrWhiteSpace(Glyph))
        {
            // Keep any externally-supplied content; only clear when the
            // content currently is a Path.
            if (IconContent is System.Windows.Shapes.Path)
            {
                IconContent = null;
            }
            return;
        }

        try
        {
            var geometry = Geometry.Parse(Glyph);
            var path = new System.Windows.Shapes.Path
            {
                Data = geometry,
                Stretch = Stretch.Uniform,
                Width = 15,
                Height = 15,
                Fill = Accent ?? DefaultAccent,
                Stroke = Accent ?? DefaultAccent,
                StrokeThickness = 1.6,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };

            // Assigning IconContent does not recolor anything; later Accent changes reach this
            // Path only when it is the content of IconHost.
            IconContent = path;
        }
        catch (FormatException)
        {
            IconContent = null;
        }
    }

    /// <summary>
    /// Solid brushes give their color, gradients with stops their last stop's color, and anything
    /// else the default accent color.
    /// </summary>
    private static Color ExtractColor(Brush brush)
    {
        return brush switch
        {
            SolidColorBrush solid => solid.Color,
            GradientBrush gradient when gradient.GradientStops.Count > 0 =>
                gradient.GradientStops[^1].Color,
            _ => DefaultAccent.Color
        };
    }

    private static Color WithOpacity(Color c, double opacity)
    {
        // Keeps RGB and sets alpha to opacity × 255, rounded and clamped to 0..255.
        return Color.FromArgb(
            (byte)Math.Clamp(Math.Round(opacity * 255.0), 0, 255),
            c.R,
            c.G,
            c.B);
    }

    /// <summary>
    /// Freezing makes the static default immutable, so every instance can share it and it can be
    /// used across threads.
    /// </summary>
    private static SolidColorBrush CreateFrozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
