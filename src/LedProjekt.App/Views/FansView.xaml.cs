using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LedProjekt.App.Controls;
using LedProjekt.App.Logging;
using LedProjekt.App.ViewModels;
using LedProjekt.Core.FanCurves;

namespace LedProjekt.App.Views;

public partial class FansView : UserControl
{
    /// <summary>
    /// Bulk profile order for the header pill row. A click sends the selected
    /// name to ApplyAllFanProfileCommand.
    /// </summary>
    public static IReadOnlyList<string> BulkProfiles { get; } =
        new[] { "Silent", "Default", "Performance", "Adaptive", "Manual", "Off", "Bios" };

    /// <summary>
    /// Per-channel pill order. "Ziel" is kept in the list permanently so
    /// toggling never reshuffles pill positions.
    /// </summary>
    public static IReadOnlyList<string> ProfilePills { get; } =
        new[] { "Silent", "Default", "Performance", "Adaptive", "Ziel", "Manual", "Off", "Bios" };

    /// <summary>
    /// Hooks pill clicks and curve-drag stops at the view root, so rows created later by templates
    /// are handled without wiring each control.
    /// </summary>
    public FansView()
    {
        InitializeComponent();
        AddHandler(PillRowToggle.PillClickedEvent, new RoutedEventHandler(OnPillClicked));
        // Drag-stop in the curve editor bubbles up as CurveChangedEvent. The
        // single handler applies the profile once per drag.
        AddHandler(FanCurveEditor.CurveChangedEvent, new RoutedEventHandler(OnCurveChanged));
    }

    /// <summary>
    /// Routes one pill click either to the bulk command, when it came from the header row, or to
    /// the clicked fan's own row; any lookup that fails logs a warning and drops the click.
    /// </summary>
    private void OnPillClicked(object sender, RoutedEventArgs e)
    {
        // OriginalSource points at the actual button that was clicked (the
        // PART_Group inside our control template). We walk up until we find
        // the PillRowToggle hosting the template — that gives us both the
        // selected profile (via the control's SelectedItem) and the source
        // DataContext (which fan this row belongs to).
        PillRowToggle? source = VisualTreeSearch.FindVisualAncestor<PillRowToggle>(e.OriginalSource as DependencyObject)
            ?? VisualTreeSearch.FindVisualAncestor<PillRowToggle>(e.Source as DependencyObject);
        if (source is null)
        {
            AppLogger.Warn("UI pill click: kein PillRowToggle-Ancestor gefunden — Klick verworfen.");
            return;
        }
        string profile = source.SelectedItem;
        if (string.IsNullOrWhiteSpace(profile))
        {
            AppLogger.Warn("UI pill click: SelectedItem leer — Klick verworfen.");
            return;
        }
        if (DataContext is not MainViewModel vm)
        {
            AppLogger.Warn("UI pill click: DataContext ist kein MainViewModel — Klick verworfen.");
            return;
        }

        // The bulk row is told apart by reference, so its DataContext is never read as a fan.
        if (ReferenceEquals(source, BulkPillRow))
        {
            AppLogger.Info($"UI pill click: BULK '{profile}'");
            if (vm.ApplyAllFanProfileCommand.CanExecute(profile))
                vm.ApplyAllFanProfileCommand.Execute(profile);
            return;
        }

        if (source.DataContext is not FanChannelViewModel fan)
        {
            AppLogger.Warn($"UI pill click: '{profile}' — DataContext ist kein FanChannelViewModel ({source.DataContext?.GetType().Name ?? "null"}) — Klick verworfen.");
            return;
        }

        AppLogger.Info($"UI pill click: '{profile}' auf Fan '{fan.DisplayName}' ({fan.Id})");
        // The pill is applied to the fan before the command runs, so the command sends the shape
        // just chosen.
        fan.ApplyProfilePill(profile);
        if (vm.ApplyFanProfileCommand.CanExecute(fan))
            vm.ApplyFanProfileCommand.Execute(fan);
    }

    /// <summary>
    /// Fires once when the user releases the mouse after dragging an editor
    /// node. Funnels through the same command the pills use.
    /// </summary>
    private void OnCurveChanged(object sender, RoutedEventArgs e)
    {
        if (e.Source is not FanCurveEditor editor) return;
        if (editor.DataContext is not FanChannelViewModel fan) return;
        if (DataContext is not MainViewModel vm) return;
        if (vm.ApplyFanProfileCommand.CanExecute(fan))
            vm.ApplyFanProfileCommand.Execute(fan);
    }

    private void ManualSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only channels in fixed-duty mode push their slider value.
        if (sender is not Slider slider) return;
        // The binding's first value transfer also raises ValueChanged; only a drag, click or key
        // on the slider is the user's, so a page load does not re-apply (and switch on) the fan.
        if (!slider.IsMouseCaptureWithin && !slider.IsKeyboardFocusWithin) return;
        if (slider.DataContext is not FanChannelViewModel fan) return;
        // In any other mode the slider value is not what gets applied, so moving it sends nothing.
        if (fan.Mode != FanMode.Manual) return;
        if (DataContext is not MainViewModel vm) return;
        if (vm.ApplyFanProfileCommand.CanExecute(fan))
            vm.ApplyFanProfileCommand.Execute(fan);
    }

    /// <summary>
    /// Bulk temperature source picker. Apply only when the user actually
    /// picked something (guard against the binding-init pass that fires
    /// SelectionChanged at startup with no IsDropDownOpen).
    /// </summary>
    private void BulkTempSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox combo) return;
        // Without an open dropdown or keyboard focus the change came from binding rather than the
        // user, and applying it would overwrite every fan.
        if (!combo.IsDropDownOpen && !combo.IsKeyboardFocusWithin) return;
        if (combo.SelectedValue is not string selectedSource || string.IsNullOrEmpty(selectedSource)) return;
        if (DataContext is not MainViewModel vm) return;
        if (vm.ApplyAllTempSourceCommand.CanExecute(selectedSource))
            vm.ApplyAllTempSourceCommand.Execute(selectedSource);
    }

    private void TempSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Combo fires SelectionChanged during initial binding too; skip when
        // there's no fan row attached (defensive — should never happen in
        // practice, but the binding init order isn't guaranteed).
        if (sender is not ComboBox combo) return;
        // Same guard as the bulk picker: a change made by binding must not re-apply this fan's
        // profile.
        if (!combo.IsDropDownOpen && !combo.IsKeyboardFocusWithin) return;
        if (combo.DataContext is not FanChannelViewModel fan) return;
        if (DataContext is not MainViewModel vm) return;
        if (vm.ApplyFanProfileCommand.CanExecute(fan))
            vm.ApplyFanProfileCommand.Execute(fan);
    }

    /// <summary>
    /// Curve-point TextBoxes commit on focus-loss (mouse-away from the box).
    /// Restricted to source.DataContext is CurvePointViewModel; the tuning
    /// inputs have their own apply path via TuningInput_LostFocus below.
    /// </summary>
    private void CurvePointInput_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        // Only curve-point boxes commit here; the fan is found through the ancestors because the
        // point itself does not refer to its fan.
        if (fe.DataContext is not CurvePointViewModel) return;
        FanChannelViewModel? fan = VisualTreeSearch.FindAncestorDataContextOfType<FanChannelViewModel>(fe);
        if (fan is null) return;
        if (DataContext is not MainViewModel vm) return;
        if (vm.ApplyFanProfileCommand.CanExecute(fan))
            vm.ApplyFanProfileCommand.Execute(fan);
    }

    private void TuningInput_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not FanChannelViewModel fan) return;
        if (DataContext is not MainViewModel vm) return;
        if (vm.ApplyFanProfileCommand.CanExecute(fan))
            vm.ApplyFanProfileCommand.Execute(fan);
    }

    private void AddCurvePoint_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        FanChannelViewModel? fan = VisualTreeSearch.FindAncestorDataContextOfType<FanChannelViewModel>(fe);
        if (fan is null) return;

        // Pick a temp slightly higher than the highest existing point so the
        // new node lands at the curve's right end. 60 °C / 50 % as the seed
        // when the table is empty.
        double newTemp, newPct;
        if (fan.CurvePoints.Count == 0)
        {
            newTemp = 60;
            newPct = 50;
        }
        else
        {
            // Points are sorted by temperature first because the collection may be out of order;
            // the last one is the hottest.
            List<CurvePointViewModel> sorted = fan.CurvePoints.OrderBy(p => p.TempC).ToList();
            CurvePointViewModel last = sorted[^1];
            // Each step is capped at 100. For a last point at 70 °C / 60 %, the new one is 75 °C /
            // 70 %; at 98 °C / 95 % it becomes 100 °C / 100 %.
            newTemp = Math.Min(100, last.TempC + 5);
            newPct = Math.Min(100, last.FanPercent + 10);
        }
        // A second click at the cap adds another point with the same 100 °C / 100 %.
        fan.CurvePoints.Add(new CurvePointViewModel { TempC = newTemp, FanPercent = newPct });
        // Push the new shape right away.
        if (DataContext is MainViewModel vm && vm.ApplyFanProfileCommand.CanExecute(fan))
            vm.ApplyFanProfileCommand.Execute(fan);
    }

    private void DeleteCurvePoint_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not CurvePointViewModel point) return;
        FanChannelViewModel? fan = VisualTreeSearch.FindAncestorDataContextOfType<FanChannelViewModel>(fe);
        if (fan is null) return;
        // A curve keeps at least two points, so a delete with two or fewer points does nothing.
        if (fan.CurvePoints.Count <= 2) return;
        fan.CurvePoints.Remove(point);
        if (DataContext is MainViewModel vm && vm.ApplyFanProfileCommand.CanExecute(fan))
            vm.ApplyFanProfileCommand.Execute(fan);
    }

    private void FanRename_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not FanChannelViewModel fan) return;
        if (DataContext is not MainViewModel vm) return;
        if (vm.StartEditFanLabelCommand.CanExecute(fan))
            vm.StartEditFanLabelCommand.Execute(fan);
        // The edit box lives in the same Grid; find it and move keyboard
        // focus so the user can type immediately.
        if (fe.Parent is Grid grid)
        {
            // Focus is set at Input priority so it happens after the command has shown the edit
            // box; focusing it straight away could land on a box that is still hidden.
            var box = grid.Children.OfType<TextBox>().FirstOrDefault();
            box?.Dispatcher.BeginInvoke(new Action(() =>
            {
                box.Focus();
                box.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
        // Marked handled so the click does not bubble on to parent handlers.
        e.Handled = true;
    }

    private void FanRenameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not FanChannelViewModel fan) return;
        if (DataContext is not MainViewModel vm) return;
        if (vm.FinishEditFanLabelCommand.CanExecute(fan))
        {
            vm.FinishEditFanLabelCommand.Execute(fan);
            // Handled only when the commit ran, so Enter reaches other handlers when it did not.
            e.Handled = true;
        }
    }

    private void FanRenameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // LostFocus with IsEditingLabel still true is the commit path
        // (clicking elsewhere / tabbing away).
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not FanChannelViewModel fan) return;
        // After Enter has finished the edit, IsEditingLabel is false, so the focus loss that
        // follows does not commit a second time.
        if (!fan.IsEditingLabel) return;
        if (DataContext is not MainViewModel vm) return;
        if (vm.FinishEditFanLabelCommand.CanExecute(fan))
            vm.FinishEditFanLabelCommand.Execute(fan);
    }

    private void VirtualSensors_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var window = new VirtualSensorsWindow(vm)
        {
            Owner = Window.GetWindow(this),
        };
        window.ShowDialog();
    }

    private void TestAllAt100_Click(object sender, RoutedEventArgs e)
    {
        // Runs the fan test on every writable channel.
        if (DataContext is not MainViewModel vm) return;
        // Fans that are not writable or whose command refuses are skipped; the rest are started
        // one after another.
        foreach (var fan in vm.Fans)
        {
            if (!fan.IsWritable) continue;
            if (!vm.TestFanCommand.CanExecute(fan)) continue;
            vm.TestFanCommand.Execute(fan);
        }
    }
}
