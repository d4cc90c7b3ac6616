using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LedProjekt.Core.Cpu;

namespace LedProjekt.App.ViewModels;

/// <summary>
/// One compute-die tile on the CPU page: die load, clock, temperature, parked threads, whether the
/// die is the active one, and one row per logical processor.
/// </summary>
public sealed partial class CcdTileViewModel : ObservableObject
{
    private readonly IReadOnlyList<LogicalProcessor> _processors;

    public CcdTileViewModel(CcdInfo ccd, bool isMultiGroup)
    {
        ArgumentNullException.ThrowIfNull(ccd);
        Index = ccd.Index;
        Label = ccd.Label;
        _processors = ccd.LogicalProcessors;
        // Thread names carry the processor group only on systems with more than one group.
        foreach (var processor in _processors)
        {
            Threads.Add(new ThreadRow(processor.Describe(isMultiGroup), 0.0, false, null));
        }
    }

    public int Index { get; }

    public string Label { get; }

    /// <summary>One row per logical processor of the die, in topology order.</summary>
    public ObservableCollection<ThreadRow> Threads { get; } = new();

    [ObservableProperty]
    public partial double AverageLoadPercent { get; set; }

    [ObservableProperty]
    public partial double MaxLoadPercent { get; set; }

    [ObservableProperty]
    public partial double? MaxEffectiveMhz { get; set; }

    [ObservableProperty]
    public partial double? TemperatureC { get; set; }

    [ObservableProperty]
    public partial string ParkedText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsFullyParked { get; set; }

    /// <summary>True while the scheduler's work sits on this die.</summary>
    [ObservableProperty]
    public partial bool IsActive { get; set; }

    public void Update(CcdLoad load, bool isActive)
    {
        ArgumentNullException.ThrowIfNull(load);
        AverageLoadPercent = load.AverageLoadPercent;
        MaxLoadPercent = load.MaxLoadPercent;
        MaxEffectiveMhz = load.MaxEffectiveMhz;
        TemperatureC = load.TemperatureC;
        ParkedText = $"{load.ParkedProcessors} von {load.TotalProcessors} Threads geparkt";
        IsFullyParked = load.IsFullyParked;
        IsActive = isActive;
    }

    /// <summary>Refreshes the thread rows; a thread without a sample keeps its previous row.</summary>
    public void UpdateThreads(Dictionary<LogicalProcessor, ProcessorSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        for (var i = 0; i < _processors.Count; i++)
        {
            if (!samples.TryGetValue(_processors[i], out var sample))
            {
                continue;
            }

            var row = Threads[i] with
            {
                LoadPercent = sample.LoadPercent,
                IsParked = sample.IsParked,
                EffectiveMhz = sample.EffectiveMhz,
            };
            if (row != Threads[i])
            {
                Threads[i] = row;
            }
        }
    }

    /// <summary>One logical processor's line in the tile.</summary>
    public sealed record ThreadRow(string Label, double LoadPercent, bool IsParked, double? EffectiveMhz);
}
