/*
 * Drives the sensors page. The group-filter pill row narrows the grouped CollectionViewSource
 * through its Filter handler, and the view-mode pill row switches between the cards host and the
 * table host. Selection changes in both rows are watched through DependencyPropertyDescriptor
 * hooks, which are attached on Loaded and detached on Unloaded. Threshold edits are forwarded to
 * the main view model's command, and a nested converter sizes the headroom bar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LedProjekt.App.Controls;
using LedProjekt.App.ViewModels;

namespace LedProjekt.App.Views;

public partial class SensorsView : UserControl
{
    /// <summary>
    /// Each label other than "Alle" needs a case in MatchesFilter; otherwise the default arm lets
    /// every sensor through.
    /// </summary>
    public static IReadOnlyList<string> GroupFilters { get; } =
        ["Alle", "CPU", "GPU", "Mainboard", "Memory", "Storage"];

    /// <summary>
    /// ApplyViewMode only tests for "Tabelle", so any other selection shows cards.
    /// </summary>
    public static IReadOnlyList<string> ViewModes { get; } =
        ["Cards", "Tabelle"];

    /// <summary>
    /// Resolved on each Loaded. It stays null if the resource is missing, so every use below is
    /// null-conditional.
    /// </summary>
    private CollectionViewSource? _sensorsCvs;

    public SensorsView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        _sensorsCvs = TryFindResource("SensorsGrouped") as CollectionViewSource;

        // Track SelectedItem changes on both pill rows.
        if (GroupFilterPillrow is not null)
        {
            // AddValueChanged keeps a strong reference to the handler. It must be paired with the
            // RemoveValueChanged in OnUnloaded, or each reload would attach another handler.
            DependencyPropertyDescriptor
                .FromProperty(PillRowToggle.SelectedItemProperty, typeof(PillRowToggle))?
                .AddValueChanged(GroupFilterPillrow, OnGroupFilterChanged);
        }
        if (ViewModePillrow is not null)
        {
            DependencyPropertyDescriptor
                .FromProperty(PillRowToggle.SelectedItemProperty, typeof(PillRowToggle))?
                .AddValueChanged(ViewModePillrow, OnViewModeChanged);
        }

        // The filter reads the pill selection directly, so this refresh applies a selection that
        // was set before the hooks existed. ApplyViewMode likewise sets the initial visibility of
        // both hosts.
        _sensorsCvs?.View?.Refresh();
        ApplyViewMode();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (GroupFilterPillrow is not null)
        {
            DependencyPropertyDescriptor
                .FromProperty(PillRowToggle.SelectedItemProperty, typeof(PillRowToggle))?
                .RemoveValueChanged(GroupFilterPillrow, OnGroupFilterChanged);
        }
        if (ViewModePillrow is not null)
        {
            DependencyPropertyDescriptor
                .FromProperty(PillRowToggle.SelectedItemProperty, typeof(PillRowToggle))?
                .RemoveValueChanged(ViewModePillrow, OnViewModeChanged);
        }
    }

    /// <summary>
    /// SelectedItem changed — re-run the filter and refresh the grouped pane.
    /// </summary>
    private void OnGroupFilterChanged(object? sender, System.EventArgs e)
    {
        // Refresh re-runs SensorsGrouped_Filter for every item, because the filter has no binding
        // to the pill row.
        _sensorsCvs?.View?.Refresh();
    }

    private void OnViewModeChanged(object? sender, System.EventArgs e)
    {
        ApplyViewMode();
    }

    private void ApplyViewMode()
    {
        // A null selection or a missing pill row counts as not "Tabelle", so the cards host is the
        // default.
        var showTable = string.Equals(ViewModePillrow?.SelectedItem, "Tabelle", StringComparison.Ordinal);
        if (CardsHost is not null) CardsHost.Visibility = showTable ? Visibility.Collapsed : Visibility.Visible;
        if (TableHost is not null) TableHost.Visibility = showTable ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Filters sensors by the selected group pill; an empty selection or
    /// "Alle" accepts every sensor.
    /// </summary>
    private void SensorsGrouped_Filter(object sender, FilterEventArgs e)
    {
        if (e.Item is not SensorViewModel sensor)
        {
            e.Accepted = false;
            return;
        }

        var filter = GroupFilterPillrow?.SelectedItem;
        // Everything is accepted when the pill row is absent or has no selection yet.
        if (string.IsNullOrEmpty(filter) || string.Equals(filter, "Alle", StringComparison.Ordinal))
        {
            e.Accepted = true;
            return;
        }

        e.Accepted = MatchesFilter(sensor.Group, filter);
    }

    /// <summary>
    /// CPU and GPU need the whole group name, ignoring case, so "CPU Core" would not match; the
    /// other filters are prefix tests. An unknown filter accepts every group.
    /// </summary>
    private static bool MatchesFilter(string group, string filter) => filter switch
    {
        "CPU"       => group.Equals("CPU", StringComparison.OrdinalIgnoreCase),
        "GPU"       => group.Equals("GPU", StringComparison.OrdinalIgnoreCase),
        "Mainboard" => group.StartsWith("Mainboard", StringComparison.OrdinalIgnoreCase),
        // Match "Speicher"/"Memory" prefixes, but not the "Speichermedien" storage bucket.
        "Memory"    => (group.StartsWith("Speicher", StringComparison.OrdinalIgnoreCase) &&
                       !group.StartsWith("Speichermedien", StringComparison.OrdinalIgnoreCase)) ||
                       group.StartsWith("Memory", StringComparison.OrdinalIgnoreCase),
        "Storage"   => group.StartsWith("Speichermedien", StringComparison.OrdinalIgnoreCase) ||
                       group.StartsWith("Storage", StringComparison.OrdinalIgnoreCase),
        _           => true,
    };

    /// <summary>
    /// Headroom-bar fill: how much of the bar height should be filled.
    /// Fill grows with temperature: 0 °C → empty, 90 °C and above → full.
    /// </summary>
    public static IMultiValueConverter HeadroomConverter { get; } = new HeadroomFillConverter();

    private void ThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (sender is not Slider slider) return;
        if (slider.DataContext is not SensorViewModel sensor) return;
        // Values assigned before the slider is loaded, such as the initial binding, are not
        // persisted.
        if (!slider.IsLoaded) return;
        // Differences below 0.0001 count as no change.
        if (Math.Abs(e.NewValue - e.OldValue) < 0.0001) return;
        PersistThreshold(sensor);
    }

    private void ThresholdBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not SensorViewModel sensor) return;
        PersistThreshold(sensor);
    }

    /// <summary>
    /// Both the slider and the text box route here, and CanExecute decides whether the threshold is
    /// saved.
    /// </summary>
    private void PersistThreshold(SensorViewModel sensor)
    {
        if (DataContext is not MainViewModel vm) return;
        var cmd = vm.SetSensorThresholdCommand;
        if (cmd.CanExecute(sensor))
            cmd.Execute(sensor);
    }
}

/// <summary>
/// Takes values[0] as the temperature and values[1] as the bar height, and returns the filled
/// height in the same units.
/// </summary>
internal sealed class HeadroomFillConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Fewer than two inputs, an unreadable number or a height of zero or less gives an empty
        // bar.
        if (values is null || values.Length < 2) return 0.0;
        var temp = TryGetDouble(values[0]);
        var barHeight = TryGetDouble(values[1]);
        if (double.IsNaN(temp) || double.IsNaN(barHeight) || barHeight <= 0) return 0.0;
        // For example, 45 °C on a bar 120 high gives 45/90 = 0.5, so 60 is returned. 120 °C clamps
        // to 1.0 and fills all 120, and a negative reading clamps to 0.
        var fillRatio = Math.Clamp(temp / 90.0, 0.0, 1.0);
        return fillRatio * barHeight;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Numeric types are read directly. Anything else is parsed from its ToString with the
    /// invariant culture, and null or a failed parse gives NaN.
    /// </summary>
    private static double TryGetDouble(object v) => v switch
    {
        double d => d,
        float f => f,
        int i => i,
        null => double.NaN,
        _ => double.TryParse(v.ToString(), System.Globalization.NumberStyles.Any,
                             System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : double.NaN,
    };
}
