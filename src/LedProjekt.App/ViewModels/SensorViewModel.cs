/*
 * Wraps one SensorChannel for display. Id, name, unit and kind pass straight through to the
 * channel. The constructor derives a group label from the first segment of the id, then an accent
 * colour from that group. Update stores every reading, raises the peak only for a higher non-null
 * value and appends non-null readings to a 60-entry history, so a null reading clears CurrentValue
 * but leaves the peak and history as they were.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.RegularExpressions;
using LedProjekt.Core.Capability;

namespace LedProjekt.App.ViewModels
{
    public sealed partial class SensorViewModel : ObservableObject
    {
        public SensorChannel Channel { get; }
        public string   Id          => Channel.Id;
        public string   Name        => Channel.Name;
        public string   Unit        => Channel.Unit;
        public SensorKind Kind      => Channel.Kind;
        public string   Group       { get; }
        public string   Accent      { get; }
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAboveThreshold))]
        private double? _currentValue;
        [ObservableProperty] private double? _peakValue;
        /// <summary>
        /// The lifted &gt; on nullable doubles is false when either side is null, so
        /// IsAboveThreshold stays false while there is no threshold or no reading.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAboveThreshold))]
        private double? _threshold;

        /// <summary>True when CurrentValue exceeds the user-set Threshold for this sensor.</summary>
        public bool IsAboveThreshold => CurrentValue > Threshold;

        /// <summary>Rolling history of the last 60 sensor reads for sparkline display.</summary>
        public RollingBuffer History { get; } = new(60);

        public SensorViewModel(SensorChannel channel)
        {
            Channel      = channel;
            Group        = DeriveGroup(channel.Id);
            Accent       = DeriveAccent(Group);
            CurrentValue = channel.CurrentValue;
            PeakValue    = channel.CurrentValue;
            // Only a non-null initial reading seeds the history, so the sparkline may start empty.
            if (channel.CurrentValue is double initial) History.Append(initial);
        }

        public void Update(double? value)
        {
            CurrentValue = value;

            if (value is double v)
            {
                // A null peak means nothing has been seen yet, so the first real value becomes the
                // peak.
                if (PeakValue is null || v > PeakValue.Value)
                    PeakValue = v;
                History.Append(v);
            }
        }

        private static string DeriveGroup(string id)
        {
            // Ids without a leading slash or a second slash, such as "cpu" or "/amdcpu", land in
            // "Sonstige".
            if (string.IsNullOrEmpty(id) || id[0] != '/') return "Sonstige";
            int second = id.IndexOf('/', 1);
            if (second < 0) return "Sonstige";

            // For "/amdcpu/0/temperature/0" the segment is "amdcpu", which maps to "CPU". Unknown
            // segments are returned as they are.
            string hwType = id[1..second];
            return hwType switch
            {
                "amdcpu" or "intelcpu"                        => "CPU",
                "gpu-nvidia" or "gpu-amd" or "gpu-intel"      => "GPU",
                "lpc"                                          => "Mainboard (SuperI/O)",
                "ram"                                          => "Speicher",
                "hdd" or "nvme"                               => "Speichermedien",
                "battery"                                      => "Akku",
                "psu"                                          => "Netzteil",
                "embeddedcontroller"                           => "Embedded Controller",
                _ => hwType
            };
        }

        /// <summary>
        /// Order matters here: "Speichermedien" also starts with "Speicher", so the storage check
        /// must come before the memory check or storage groups would turn green.
        /// </summary>
        private static string DeriveAccent(string group) => group switch
        {
            _ when group.StartsWith("Mainboard", StringComparison.OrdinalIgnoreCase) => "#f59e0b",
            _ when group.StartsWith("Storage", StringComparison.OrdinalIgnoreCase) || group.StartsWith("Speichermedien", StringComparison.OrdinalIgnoreCase) => "#f472b6",
            _ when group.StartsWith("Memory", StringComparison.OrdinalIgnoreCase) || group.StartsWith("Speicher", StringComparison.OrdinalIgnoreCase) => "#22c55e",
            "CPU"                               => "#06b6d4",
            "GPU"                               => "#a855f7",
            _                                   => "#67e8f9"
        };
    }
}
