using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LedProjekt.App.Controls;
using LedProjekt.App.ViewModels;

namespace LedProjekt.App.Views;

public partial class LedsView : UserControl
{
    /// <summary>
    /// Hex strings in #RRGGBB form, in the order the swatches are listed.
    /// </summary>
    public static IReadOnlyList<string> QuickSwatches { get; } =
        new[]
        {
            "#FF0000",
            "#00FF00",
            "#0000FF",
            "#FFFF00",
            "#FF00FF",
            "#FFFFFF",
        };

    /// <summary>
    /// Pill-tab labels for the effect picker: core effects, then host effects,
    /// with "Aus" appended last.
    /// </summary>
    public static IReadOnlyList<string> EffectPresets { get; } =
        LedProjekt.Core.Effects.EffectRegistry.All.Select(e => e.Name)
            .Concat(LedProjekt.App.FxControl.HostEffectCatalog.All.Select(e => e.Name))
            .Append("Aus")
            .ToArray();

    /// <summary>Maps a pill label back to its internal effect id for dispatch.</summary>
    private static readonly Dictionary<string, string> LabelToEffectId = BuildLabelMap();

    /// <summary>
    /// Later entries overwrite earlier ones, so a host effect whose name matches a core effect
    /// dispatches the host id. "Aus" is set last and always maps to "off". Keys are ordinal, so
    /// labels must match exactly, case included.
    /// </summary>
    private static Dictionary<string, string> BuildLabelMap()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var fx in LedProjekt.Core.Effects.EffectRegistry.All.Concat(LedProjekt.App.FxControl.HostEffectCatalog.All))
        {
            map[fx.Name] = fx.Id;
        }
        map["Aus"] = "off";
        return map;
    }

    public LedsView()
    {
        InitializeComponent();

        // Pill clicks bubble up as a routed event; handle them at the view level.
        AddHandler(PillRowToggle.PillClickedEvent,
            new RoutedEventHandler(OnEffectPillClicked));
    }

    /// <summary>
    /// Toggles the inline detail panel for the clicked device card.
    /// </summary>
    private void DeviceCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not LedDeviceViewModel device)
            return;
        if (DataContext is not MainViewModel vm)
            return;

        // Devices from the unknown-HID provider can't be selected.
        if (string.Equals(device.ProviderId, "unknown-hid", StringComparison.Ordinal))
            return;

        // If the user is actively renaming this device, let the click fall
        // through to the rename TextBox / action buttons rather than toggling
        // the detail panel.
        if (device.IsEditingName)
            return;

        // Click-toggles the selected state: clicking the same card again closes
        // the inline detail panel. Picking a different card swaps directly.
        vm.SelectedDevice = ReferenceEquals(vm.SelectedDevice, device) ? null : device;
        // Stops the click bubbling further once the selection has changed.
        e.Handled = true;
    }

    /// <summary>
    /// Applies the effect whose pill was clicked in the effect pill row.
    /// </summary>
    private void OnEffectPillClicked(object sender, RoutedEventArgs e)
    {
        // The click may start on an element inside a pill, so look up the row from OriginalSource
        // first and fall back to Source. Other pill rows' clicks bubble here too and are ignored.
        var pillsRow = VisualTreeSearch.FindVisualAncestor<PillRowToggle>(e.OriginalSource as DependencyObject)
                       ?? VisualTreeSearch.FindVisualAncestor<PillRowToggle>(e.Source as DependencyObject);
        if (pillsRow is null || !ReferenceEquals(pillsRow, EffectPillRow))
            return;

        var label = pillsRow.SelectedItem;
        if (string.IsNullOrWhiteSpace(label)) return;
        if (DataContext is not MainViewModel vm) return;

        // A label with no mapped id, such as a changed pill text, does nothing.
        if (!LabelToEffectId.TryGetValue(label, out var effectId)) return;

        if (vm.ApplyEffectCommand.CanExecute(effectId))
            vm.ApplyEffectCommand.Execute(effectId);
    }

    private void RenameDevice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not LedDeviceViewModel device)
            return;
        if (DataContext is not MainViewModel vm)
            return;

        if (vm.StartRenameDeviceCommand.CanExecute(device))
            vm.StartRenameDeviceCommand.Execute(device);

        // Auto-focus the inline rename TextBox so the user can type immediately.
        if (fe.Parent is Grid grid)
        {
            var box = grid.Children.OfType<TextBox>().FirstOrDefault();
            // Deferred to Input priority so focus is set after the rename command's changes reach
            // the bindings. Only the first TextBox in the button's parent Grid is used.
            box?.Dispatcher.BeginInvoke(new Action(() =>
            {
                box.Focus();
                box.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        e.Handled = true;
    }

    private void RenameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not LedDeviceViewModel device)
            return;
        if (DataContext is not MainViewModel vm)
            return;

        // Return commits and Escape cancels; other keys reach the TextBox unchanged.
        if (e.Key == Key.Return && vm.CommitRenameDeviceCommand.CanExecute(device))
        {
            vm.CommitRenameDeviceCommand.Execute(device);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && vm.CancelRenameDeviceCommand.CanExecute(device))
        {
            vm.CancelRenameDeviceCommand.Execute(device);
            e.Handled = true;
        }
    }

    private void RenameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not LedDeviceViewModel device)
            return;
        // Commits only while the device is still in rename mode.
        if (!device.IsEditingName)
            return;
        if (DataContext is not MainViewModel vm)
            return;

        // Commit on focus loss so a half-edited name isn't silently lost.
        if (vm.CommitRenameDeviceCommand.CanExecute(device))
            vm.CommitRenameDeviceCommand.Execute(device);
    }
}
