using CommunityToolkit.Mvvm.ComponentModel;

namespace LedProjekt.App.ViewModels;

/// <summary>Ein Punkt (Temperatur → Lüfter-Prozent) der Lüfter-Kurve im Einstellungsdialog.</summary>
public sealed partial class CurvePointViewModel : ObservableObject
{
    /// <summary>
    /// One point of the temperature-to-fan-speed curve. Values are stored as entered, without
    /// clamping.
    /// </summary>
    [ObservableProperty] public partial double TempC { get; set; }
    [ObservableProperty] public partial double FanPercent { get; set; }
}
