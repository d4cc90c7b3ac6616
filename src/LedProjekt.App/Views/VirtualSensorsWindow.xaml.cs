/*
 * Edits virtual temperature sensors: the constructor builds the checkbox source list from the main
 * view model's temperature sensors, loads the saved definitions sorted by name, and starts a blank
 * entry when none exist. Selecting a definition copies it into the editor and stores its id; New
 * clears the editor and the id. Save validates name and sources, parses and clamps the offset,
 * then creates or overwrites the definition through MainViewModel and reloads the list with it
 * selected. Delete removes the selected definition and returns to a blank entry.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using LedProjekt.App.ViewModels;
using LedProjekt.Core.Capability;

namespace LedProjekt.App.Views;

/// <summary>
/// Editor fuer virtuelle Sensoren. Liste links, Editor rechts.
/// Quellen werden als Checkboxen gezeigt — der Operator
/// waehlt aus den vorhandenen Temp-Sensoren welche gemittelt/minimiert werden.
/// </summary>
public partial class VirtualSensorsWindow : Window
{
    private readonly MainViewModel _main;
    private readonly ObservableCollection<VirtualSensorDef> _defs = new();
    /// <summary>
    /// Built once in the constructor; IsChecked raises no change notification, so each bulk change
    /// is followed by Items.Refresh.
    /// </summary>
    private readonly List<SourceItem> _sources = new();

    /// <summary>null = neuer Sensor (New gedrueckt), sonst Id des editierten.</summary>
    private string? _editingId;

    public VirtualSensorsWindow(MainViewModel main)
    {
        _main = main;
        InitializeComponent();

        // Quellen sammeln: ALLE Temp-Sensoren ausser synthetic:* und virtuelle.
        // Virtuelle werden nicht als Quelle angeboten, um rekursive Aggregate
        // zu verhindern (keine Zyklen).
        foreach (var opt in main.TempSensors)
        {
            // Skipped together with virtual ids, so a virtual sensor never aggregates another one.
            if (opt.Id == "synthetic:adaptive-max") continue;
            if (VirtualSensorDef.IsVirtualId(opt.Id)) continue;
            _sources.Add(new SourceItem { Id = opt.Id, Label = opt.DisplayName });
        }
        SourceList.ItemsSource = _sources;

        ReloadDefs(null);

        // Wenn vorher keine zu verwalten sind, "neu" vorbereiten.
        if (_defs.Count == 0) BeginNew();
    }

    private void ReloadDefs(string? selectId)
    {
        // Clearing drops the selection; selectId restores it, and an unknown id leaves nothing
        // selected.
        _defs.Clear();
        foreach (var d in _main.VirtualSensorDefs.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
            _defs.Add(d);
        SensorList.ItemsSource = _defs;
        if (selectId is not null)
            SensorList.SelectedItem = _defs.FirstOrDefault(d => d.Id == selectId);
    }

    private void BeginNew()
    {
        // A null id makes Save generate a fresh id, creating a new sensor.
        _editingId = null;
        SensorList.SelectedItem = null;
        NameBox.Text = string.Empty;
        OpBox.SelectedIndex = 0; // Max
        OffsetBox.Text = "0";
        foreach (var s in _sources) s.IsChecked = false;
        // CollectionView-Refresh, sonst zeigen Checkboxen alten Status
        SourceList.Items.Refresh();
        NameBox.Focus();
    }

    private void LoadIntoEditor(VirtualSensorDef def)
    {
        _editingId = def.Id;
        NameBox.Text = def.Name;
        // Index mapping must match the ComboBox order: 0 is Max, 1 Average, 2 Min.
        OpBox.SelectedIndex = def.Op switch
        {
            VirtualSensorOp.Min => 2,
            VirtualSensorOp.Average => 1,
            _ => 0,
        };
        // Mit aktueller Kultur formatieren; Save_Click liest beide Formate.
        OffsetBox.Text = def.OffsetC.ToString("0.#", CultureInfo.CurrentCulture);
        var ids = new HashSet<string>(def.SourceIds, StringComparer.Ordinal);
        foreach (var s in _sources) s.IsChecked = ids.Contains(s.Id);
        // Inline-Source-Items wieder an die Liste geben — Refresh
        SourceList.Items.Refresh();
    }

    private void SensorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as after Clear or BeginNew, is ignored, so the editor keeps its
        // contents.
        if (SensorList.SelectedItem is VirtualSensorDef def) LoadIntoEditor(def);
    }

    private void New_Click(object sender, RoutedEventArgs e)   => BeginNew();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Null text becomes null and whitespace-only becomes empty; both are rejected below.
        var name = NameBox.Text?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            HintText.Text = "⚠ Name fehlt.";
            return;
        }
        // Ids follow the order of the source list, not the order they were checked.
        var checkedIds = _sources.Where(s => s.IsChecked).Select(s => s.Id).ToList();
        if (checkedIds.Count == 0)
        {
            HintText.Text = "⚠ Mindestens eine Quelle anhaken.";
            return;
        }
        // Reads the item's Tag, not its index; a missing selection or unknown tag falls back to
        // Max.
        var op = ((OpBox.SelectedItem as ComboBoxItem)?.Tag as string) switch
        {
            "Min" => VirtualSensorOp.Min,
            "Average" => VirtualSensorOp.Average,
            _ => VirtualSensorOp.Max,
        };
        // Current culture first, invariant second: under a comma culture "1,5" and "1.5" both give
        // 1.5; text neither parses becomes 0.
        if (!double.TryParse(OffsetBox.Text,
                             System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.CurrentCulture,
                             out var off) &&
            !double.TryParse(OffsetBox.Text,
                             System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture,
                             out off))
            off = 0.0;
        // Keeps the offset within ±50 °C, e.g. 80 becomes 50 and -60 becomes -50.
        off = Math.Clamp(off, -50.0, 50.0);

        var def = new VirtualSensorDef(
            _editingId ?? VirtualSensorDef.NewId(),
            name,
            op,
            checkedIds,
            off);
        _main.SaveVirtualSensor(def);
        // Reselecting fires SelectionChanged, which reloads the editor and sets _editingId, so a
        // second save updates the same sensor.
        ReloadDefs(def.Id);
        HintText.Text = $"✓ '{name}' gespeichert — ab sofort als Temp-Quelle wählbar.";
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SensorList.SelectedItem is not VirtualSensorDef def)
        {
            HintText.Text = "⚠ Links einen Sensor auswählen.";
            return;
        }
        _main.DeleteVirtualSensor(def.Id);
        ReloadDefs(null);
        // Back to a blank entry so the deleted id is not reused by the next save.
        BeginNew();
        HintText.Text = "Gelöscht. Lüfter, die ihn nutzten, fallen auf BIOS zurück.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Display-Modell für die Quellen-Liste — eine Zeile = eine mögliche Quelle.</summary>
    private sealed class SourceItem
    {
        public required string Id { get; init; }
        public required string Label { get; init; }
        public bool IsChecked { get; set; }
    }
}
