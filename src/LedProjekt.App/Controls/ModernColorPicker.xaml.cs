/*
 * Keeps one colour in four forms that track each other: the bindable SelectedColor, the Hue,
 * Saturation, Value and Lightness properties, a hex text box, and R/G/B readouts. A new
 * SelectedColor, from a binding or the hex box, is split into the four components by
 * ColorMath.ColorToHsvl. A change to any component, from code or from dragging on the
 * saturation/value box or the hue and lightness tracks, is turned back into SelectedColor through
 * HsvToRgb and then ApplyLightness. Bool flags, each set in try/finally around a write, stop the
 * two directions from feeding back into each other. Cursor and thumb positions come from the
 * components and the parts' actual sizes, so they are redrawn on each change and on each
 * SizeChanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using LedProjekt.App.Models;

namespace LedProjekt.App.Controls
{
    public partial class ModernColorPicker : UserControl
    {
        /// <summary>
        /// BindsTwoWayByDefault makes a binding on SelectedColor that omits Mode write the user's
        /// picks back to its source.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(
                nameof(SelectedColor),
                typeof(Color),
                typeof(ModernColorPicker),
                new FrameworkPropertyMetadata(
                    Colors.Red,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault
                    | FrameworkPropertyMetadataOptions.AffectsRender,
                    OnSelectedColorChanged));

        /// <summary>
        /// Hue runs over 0..360, as the clamps and the hue track use it; Hue and the three
        /// percentage properties share one callback, so setting any of them recomputes
        /// SelectedColor unless _suppressRecompute is set.
        /// </summary>
        public static readonly DependencyProperty HueProperty =
            DependencyProperty.Register(
                nameof(Hue),
                typeof(double),
                typeof(ModernColorPicker),
                new PropertyMetadata(0.0, OnHsvlPropertyChanged));

        /// <summary>
        /// Saturation, Value and Lightness are percentages in 0..100. No change callback runs for a
        /// default value, so these defaults agree with the default Red only after OnLoaded splits
        /// SelectedColor into them.
        /// </summary>
        public static readonly DependencyProperty SaturationProperty =
            DependencyProperty.Register(
                nameof(Saturation),
                typeof(double),
                typeof(ModernColorPicker),
                new PropertyMetadata(100.0, OnHsvlPropertyChanged));

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value),
                typeof(double),
                typeof(ModernColorPicker),
                new PropertyMetadata(100.0, OnHsvlPropertyChanged));

        public static readonly DependencyProperty LightnessProperty =
            DependencyProperty.Register(
                nameof(Lightness),
                typeof(double),
                typeof(ModernColorPicker),
                new PropertyMetadata(100.0, OnHsvlPropertyChanged));

        /// <summary>
        /// Width divided by this gives the box height, e.g. 300 px wide gives 225 px high.
        /// </summary>
        private const double SvAspectWidthToHeight = 4.0 / 3.0;
        /// <summary>
        /// Ranges for clamping the components before they are mapped to pixel positions.
        /// </summary>
        private const double MinHue = 0.0;
        private const double MaxHue = 360.0;
        private const double MinPct = 0.0;
        private const double MaxPct = 100.0;

        /// <summary>
        /// Set while the control writes SelectedColor itself or copies a new SelectedColor into the
        /// components, so the SelectedColor callback does not split the colour again and overwrite
        /// the components just chosen.
        /// </summary>
        private bool _isApplyingExternal;
        /// <summary>
        /// Set while several components are written together, so OnHsvlPropertyChanged does not
        /// build SelectedColor from a half-updated set.
        /// </summary>
        private bool _suppressRecompute;
        /// <summary>
        /// Set while code writes HexInput.Text, so HexInput_TextChanged does not parse the
        /// control's own output.
        /// </summary>
        private bool _suppressHexInput;
        /// <summary>
        /// Set while a colour typed into the hex box is applied, so UpdateHexInputText leaves the
        /// user's text as typed instead of reformatting it mid-edit.
        /// </summary>
        private bool _isApplyingHexInput;
        private bool _sizeHandlersAttached;

        /// <summary>
        /// Names the surface that holds the mouse capture; a move event is applied only by the
        /// surface that started the drag.
        /// </summary>
        private enum DragTarget
        {
            None,
            SvBox,
            Hue,
            Lightness
        }

        /// <summary>
        /// Set by BeginDrag and cleared only when that surface loses capture, not by the mouse-up
        /// itself.
        /// </summary>
        private DragTarget _activeDrag = DragTarget.None;

        public ModernColorPicker()
        {
            InitializeComponent();
            // Syncing waits for Loaded, when the parts have been laid out and have the sizes that
            // positioning needs.
            Loaded += OnLoaded;
        }

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public double Hue
        {
            get => (double)GetValue(HueProperty);
            set => SetValue(HueProperty, value);
        }

        public double Saturation
        {
            get => (double)GetValue(SaturationProperty);
            set => SetValue(SaturationProperty, value);
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Lightness
        {
            get => (double)GetValue(LightnessProperty);
            set => SetValue(LightnessProperty, value);
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ModernColorPicker picker)
                picker.OnSelectedColorChangedCore((Color)e.NewValue);
        }

        private static void OnHsvlPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Recompute runs before UpdateVisualsForHsvl, because the cursor and thumb fills read
            // the new SelectedColor.
            if (d is ModernColorPicker picker && !picker._suppressRecompute)
            {
                picker.RecomputeSelectedColorFromHsvl();
                picker.UpdateVisualsForHsvl();
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Initial sync from property.
            OnSelectedColorChangedCore(SelectedColor);
            // The size handlers are attached on the first load only, so a control that is
            // unloaded and loaded again does not get another set.
            if (!_sizeHandlersAttached)
            {
                _sizeHandlersAttached = true;
                // Re-enforce the SV box aspect ratio whenever its size changes.
                SvBoxBorder.SizeChanged += (_, _) =>
                {
                    EnforceSvBoxAspect();
                    UpdateSvCursorPosition();
                };
                HueTrackBorder.SizeChanged += (_, _) => UpdateHueThumbPosition();
                LightTrackBorder.SizeChanged += (_, _) =>
                {
                    RebuildLightnessGradient();
                    UpdateLightThumbPosition();
                };
            }
            // Runs on every load, so the ratio is applied even when the width is unchanged and no
            // SizeChanged follows.
            EnforceSvBoxAspect();
        }

        private void EnforceSvBoxAspect()
        {
            double actualWidth = SvBoxBorder.ActualWidth;
            if (actualWidth <= 0) return;
            double desiredHeight = actualWidth / SvAspectWidthToHeight;
            // NaN means Height is still Auto. The 0.5 px tolerance keeps sub-pixel rounding from
            // setting Height again on the SizeChanged that the last set itself raised.
            if (double.IsNaN(SvBoxBorder.Height) || Math.Abs(SvBoxBorder.Height - desiredHeight) > 0.5)
            {
                SvBoxBorder.Height = desiredHeight;
            }
        }

        private void OnSelectedColorChangedCore(Color newColor)
        {
            // Returns when RecomputeSelectedColorFromHsvl wrote the colour; its components are
            // already set, and reading them back from the RGB result would replace them with
            // values that need not be equal.
            if (_isApplyingExternal) return;

            var hsvl = ColorMath.ColorToHsvl(newColor);
            _isApplyingExternal = true;
            // Without this, each of the four writes would recompute SelectedColor from a mix of
            // new and old components and could write a different colour over the one being
            // applied.
            _suppressRecompute = true;
            try
            {
                Hue = hsvl.Hue;
                Saturation = hsvl.Saturation;
                Value = hsvl.Value;
                Lightness = hsvl.Lightness;
            }
            finally
            {
                _suppressRecompute = false;
                _isApplyingExternal = false;
            }

            // Runs after the flags are cleared. UpdateHexInputText still returns early when the
            // change came from ApplyHexColor.
            UpdateVisualsForHsvl();
            UpdateHexInputText(newColor);
            UpdateRgbReadouts(newColor);
        }

        private void RecomputeSelectedColorFromHsvl()
        {
            // H, S and V give the base RGB, and Lightness is applied on top. The result is written
            // only when it differs, so an unchanged colour raises no change on SelectedColor or
            // its bindings.
            var rgb = ColorMath.HsvToRgb(Hue, Saturation, Value);
            var lit = ColorMath.ApplyLightness(rgb, Lightness);
            if (lit != SelectedColor)
            {
                _isApplyingExternal = true;
                try { SelectedColor = lit; }
                finally { _isApplyingExternal = false; }
            }

            UpdateHexInputText(lit);
            UpdateRgbReadouts(lit);
        }

        private void UpdateVisualsForHsvl()
        {
            // H, S and V alone set the base brush and the gradient, but the fills read
            // SelectedColor, so callers recompute before calling this.
            UpdateSvBaseBrush();
            UpdateSvCursorPosition();
            UpdateHueThumbPosition();
            RebuildLightnessGradient();
            UpdateLightThumbPosition();
            UpdateCursorAndThumbFills();
        }

        private void UpdateSvBaseBrush()
        {
            // The box background is the pure hue at full saturation and value.
            var hueRgb = ColorMath.HsvToRgb(Hue, MaxPct, MaxPct);
            if (SvBoxBorder.Resources["SvBaseBrush"] is SolidColorBrush brush)
            {
                // A frozen brush cannot be changed, so it is replaced and assigned to SvBox again.
                // An unfrozen brush is changed in place so every user of the resource updates. A
                // missing key or a brush of another type gets a new brush stored under the same
                // key.
                if (brush.IsFrozen)
                {
                    SvBoxBorder.Resources["SvBaseBrush"] = new SolidColorBrush(hueRgb);
                    SvBox.Background = (SolidColorBrush)SvBoxBorder.Resources["SvBaseBrush"];
                }
                else
                {
                    brush.Color = hueRgb;
                }
            }
            else
            {
                var newBrush = new SolidColorBrush(hueRgb);
                SvBoxBorder.Resources["SvBaseBrush"] = newBrush;
                SvBox.Background = newBrush;
            }
        }

        private void UpdateSvCursorPosition()
        {
            double w = SvBox.ActualWidth;
            double h = SvBox.ActualHeight;
            if (w <= 0 || h <= 0) return;

            // Example: w=300, h=225, Saturation 50, Value 75 gives x=150, y=56.25; the top edge is
            // Value 100. Half the cursor's size is subtracted so it is centred on the point.
            double x = Clamp(Saturation, MinPct, MaxPct) / MaxPct * w;
            double y = (1.0 - Clamp(Value, MinPct, MaxPct) / MaxPct) * h;

            Canvas.SetLeft(SvCursor, x - SvCursor.Width / 2.0);
            Canvas.SetTop(SvCursor, y - SvCursor.Height / 2.0);
        }

        private void UpdateHueThumbPosition()
        {
            double w = HueTrackBorder.ActualWidth;
            if (w <= 0) return;

            // Example: Hue 180 on a 200 px track gives x=100.
            double x = Clamp(Hue, MinHue, MaxHue) / MaxHue * w;
            Canvas.SetLeft(HueThumb, x - HueThumb.Width / 2.0);
            Canvas.SetTop(HueThumb, 16.0 / 2.0 - HueThumb.Height / 2.0); // center vertically in 16px track
        }

        private void UpdateLightThumbPosition()
        {
            double w = LightTrackBorder.ActualWidth;
            if (w <= 0) return;

            double x = Clamp(Lightness, MinPct, MaxPct) / MaxPct * w;
            Canvas.SetLeft(LightThumb, x - LightThumb.Width / 2.0);
            Canvas.SetTop(LightThumb, 16.0 / 2.0 - LightThumb.Height / 2.0);
        }

        private void RebuildLightnessGradient()
        {
            // The gradient uses the colour before Lightness is applied: black at the left, that
            // colour in the middle, white at the right, so Lightness 50 puts the thumb over the
            // middle stop. A new frozen brush is built on each call.
            var hsvColor = ColorMath.HsvToRgb(Hue, Saturation, Value);
            var gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };
            gradient.GradientStops.Add(new GradientStop(Colors.Black, 0.0));
            gradient.GradientStops.Add(new GradientStop(hsvColor, 0.5));
            gradient.GradientStops.Add(new GradientStop(Colors.White, 1.0));
            gradient.Freeze();
            LightTrackBorder.Background = gradient;
        }

        private void UpdateCursorAndThumbFills()
        {
            var selected = SelectedColor;
            // The hue thumb shows the pure hue, while the SV cursor and lightness thumb show the
            // final colour.
            var hueOnly = ColorMath.HsvToRgb(Hue, MaxPct, MaxPct);

            SvCursor.Fill = new SolidColorBrush(selected);
            HueThumb.Fill = new SolidColorBrush(hueOnly);
            LightThumb.Fill = new SolidColorBrush(selected);
        }

        private void UpdateHexInputText(Color c)
        {
            if (_isApplyingHexInput) return;
            var hex = ColorMath.ToHex(c);
            // Writing only when the text differs avoids raising TextChanged for no change.
            if (!string.Equals(HexInput.Text, hex, StringComparison.Ordinal))
            {
                _suppressHexInput = true;
                try { HexInput.Text = hex; }
                finally { _suppressHexInput = false; }
            }
        }

        private void UpdateRgbReadouts(Color c)
        {
            // Invariant culture keeps each readout as plain digits 0..255 whatever the UI culture.
            RValue.Text = c.R.ToString(CultureInfo.InvariantCulture);
            GValue.Text = c.G.ToString(CultureInfo.InvariantCulture);
            BValue.Text = c.B.ToString(CultureInfo.InvariantCulture);
        }

        private void BeginDrag(DragTarget target, UIElement element, Action<Point> apply, MouseButtonEventArgs e)
        {
            // Only the left button starts a drag. Capture keeps moves arriving after the pointer
            // leaves the surface, and the press point is applied at once so a single click sets
            // the value.
            if (e.ChangedButton != MouseButton.Left) return;
            _activeDrag = target;
            element.CaptureMouse();
            apply(e.GetPosition(element));
            e.Handled = true;
        }

        private void ContinueDrag(DragTarget target, UIElement element, Action<Point> apply, MouseEventArgs e)
        {
            // Ignores moves over a surface that is not the one being dragged, and moves once the
            // button is no longer pressed.
            if (_activeDrag != target) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            apply(e.GetPosition(element));
        }

        private void EndDrag(DragTarget target, UIElement element)
        {
            // Releasing capture raises LostMouseCapture, where ResetDrag clears _activeDrag;
            // losing capture any other way ends the drag through the same path.
            if (_activeDrag == target)
                element.ReleaseMouseCapture();
        }

        private void ResetDrag(DragTarget target)
        {
            if (_activeDrag == target)
                _activeDrag = DragTarget.None;
        }

        private void SvBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            BeginDrag(DragTarget.SvBox, SvBox, ApplySvFromPoint, e);
        }

        private void SvBox_MouseMove(object sender, MouseEventArgs e)
        {
            ContinueDrag(DragTarget.SvBox, SvBox, ApplySvFromPoint, e);
        }

        private void SvBox_MouseUp(object sender, MouseButtonEventArgs e)
        {
            EndDrag(DragTarget.SvBox, SvBox);
        }

        private void SvBox_LostMouseCapture(object sender, MouseEventArgs e)
        {
            ResetDrag(DragTarget.SvBox);
        }

        private void ApplySvFromPoint(Point p)
        {
            double w = SvBox.ActualWidth;
            double h = SvBox.ActualHeight;
            if (w <= 0 || h <= 0) return;

            // Example: w=300 and p.X=450 clamps to 1, giving Saturation 100; p.Y=-10 clamps to 0,
            // giving Value 100.
            double sat = Clamp(p.X / w, 0.0, 1.0) * MaxPct;
            double val = (1.0 - Clamp(p.Y / h, 0.0, 1.0)) * MaxPct;
            // Both are set before a single recompute, so SelectedColor changes once per move and
            // never carries the new saturation with the old value.
            _suppressRecompute = true;
            try
            {
                Saturation = sat;
                Value = val;
            }
            finally { _suppressRecompute = false; }
            // Called directly because the suppressed writes ran no recompute.
            RecomputeSelectedColorFromHsvl();
            UpdateVisualsForHsvl();
        }

        private void HueTrack_MouseDown(object sender, MouseButtonEventArgs e)
        {
            BeginDrag(DragTarget.Hue, HueTrackBorder, ApplyHueFromPoint, e);
        }

        private void HueTrack_MouseMove(object sender, MouseEventArgs e)
        {
            ContinueDrag(DragTarget.Hue, HueTrackBorder, ApplyHueFromPoint, e);
        }

        private void HueTrack_MouseUp(object sender, MouseButtonEventArgs e)
        {
            EndDrag(DragTarget.Hue, HueTrackBorder);
        }

        private void HueTrack_LostMouseCapture(object sender, MouseEventArgs e)
        {
            ResetDrag(DragTarget.Hue);
        }

        private void ApplyHueFromPoint(Point p)
        {
            double w = HueTrackBorder.ActualWidth;
            if (w <= 0) return;
            // X → 0..1, map to hue
            double t = Clamp(p.X / w, 0.0, 1.0);
            // Writing Hue fires OnHsvlPropertyChanged, which recomputes SelectedColor and redraws.
            // Example: X=50 on a 200 px track gives 90.
            Hue = t * MaxHue;
        }

        private void LightTrack_MouseDown(object sender, MouseButtonEventArgs e)
        {
            BeginDrag(DragTarget.Lightness, LightTrackBorder, ApplyLightnessFromPoint, e);
        }

        private void LightTrack_MouseMove(object sender, MouseEventArgs e)
        {
            ContinueDrag(DragTarget.Lightness, LightTrackBorder, ApplyLightnessFromPoint, e);
        }

        private void LightTrack_MouseUp(object sender, MouseButtonEventArgs e)
        {
            EndDrag(DragTarget.Lightness, LightTrackBorder);
        }

        private void LightTrack_LostMouseCapture(object sender, MouseEventArgs e)
        {
            ResetDrag(DragTarget.Lightness);
        }

        private void ApplyLightnessFromPoint(Point p)
        {
            double w = LightTrackBorder.ActualWidth;
            if (w <= 0) return;
            double t = Clamp(p.X / w, 0.0, 1.0);
            // Same mapping as the hue track, scaled to 0..100 instead of 0..360.
            Lightness = t * MaxPct;
        }

        private void HexInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressHexInput) return;
            // Parses live while typing: "  #A1B2C3 " is trimmed, loses the '#', and is tried once
            // it has six characters. Shorter input is ignored here and left to CommitHexInput.
            var text = HexInput.Text.Trim();
            if (text.Length > 0 && text[0] == '#')
                text = text.Substring(1);
            if (text.Length != 6) return;
            if (!ColorMath.TryParseHex(text, out var color)) return;
            ApplyHexColor(color);
        }

        private void HexInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitHexInput();
                e.Handled = true;
            }
        }

        private void HexInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CommitHexInput();
        }

        private void CommitHexInput()
        {
            // Passes the raw, untrimmed text, so what is accepted here depends on TryParseHex
            // alone. The rewrite that follows always runs, so unparsable text reverts to the
            // current colour's hex.
            if (ColorMath.TryParseHex(HexInput.Text, out var color))
                ApplyHexColor(color);

            // Re-format the field on commit (even if colour unchanged).
            UpdateHexInputText(SelectedColor);
        }

        private void ApplyHexColor(Color color)
        {
            _isApplyingHexInput = true;
            try
            {
                // SetCurrentValue changes the value without replacing a binding on SelectedColor.
                // Its callback splits the colour into components and refreshes the readouts, while
                // the flag keeps the typed text untouched.
                SetCurrentValue(SelectedColorProperty, color);
            }
            finally
            {
                _isApplyingHexInput = false;
            }
        }

        private static double Clamp(double v, double min, double max)
        {
            // NaN is returned unchanged, because both comparisons are false for it.
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }
    }
}
