/*
 * Lists LibreHardwareMonitor control sensors as fan channels and either sets their duty or returns
 * them to default control. All hardware access goes through the shared LhmComputerHost.
 * Enumeration uses RefreshAndRead on a worker thread, while the two setters call Read
 * synchronously on the caller's thread. A channel id is the sensor's identifier string, and the
 * setters find the control again by comparing against that string. So a FanChannel's Id must match
 * an identifier in the host's current hardware tree.
 */
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using LedProjekt.Hardware.Lhm;
using LibreHardwareMonitor.Hardware;

namespace LedProjekt.Hardware.Providers
{
    /// <summary>
    /// Fan-header controls backed by LibreHardwareMonitor.
    /// </summary>
    public sealed class LhmFanProvider : IFanProvider
    {
        public const string Id = "lhm-fans";
        private readonly LhmComputerHost _host;

        public LhmFanProvider(LhmComputerHost host)
        {
            _host = host;
        }

        public string ProviderId => Id;

        public Task<bool> IsAvailableAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Reports available only when the host has at least one hardware entry; any
                // exception counts as unavailable.
                return Task.FromResult(_host.Read(static computer => computer.Hardware.Count > 0));
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
        }

        public Task<IReadOnlyList<FanChannel>> EnumerateFansAsync(CancellationToken cancellationToken)
        {
            // The token goes only to Task.Run, so it can stop the walk from starting but cannot
            // interrupt one already running.
            return Task.Run<IReadOnlyList<FanChannel>>(
                () => _host.RefreshAndRead<IReadOnlyList<FanChannel>>(computer =>
                {
                    var fans = new List<FanChannel>();
                    foreach (IHardware hardware in computer.Hardware)
                    {
                        CollectFans(hardware, fans);
                    }
                    return fans;
                }),
                cancellationToken);
        }

        public Task SetFanPwmAsync(FanChannel fan, double percent, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(fan);
            // The value is clamped to 0..100 and narrowed to float, so 150 becomes 100 and -5
            // becomes 0.
            var clamped = (float)Math.Clamp(percent, 0, 100);
            _host.Read<object?>(computer =>
            {
                // A missing or read-only control throws synchronously from this method rather than
                // through the returned task.
                ISensor control = FindControl(computer, fan.Id)
                    ?? throw new InvalidOperationException($"Fan control '{fan.Id}' not found.");
                IControl? settable = control.Control
                    ?? throw new InvalidOperationException($"Fan '{fan.Id}' is not writable.");
                settable.SetSoftware(clamped);
                return null;
            });
            return Task.CompletedTask;
        }

        public Task SetFanAutoAsync(FanChannel fan, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(fan);
            _host.Read<object?>(computer =>
            {
                ISensor control = FindControl(computer, fan.Id)
                    ?? throw new InvalidOperationException($"Fan control '{fan.Id}' not found.");
                IControl? settable = control.Control
                    ?? throw new InvalidOperationException($"Fan '{fan.Id}' is not writable.");
                // Uses the same lookup and checks as SetFanPwmAsync, then calls SetDefault instead
                // of SetSoftware.
                settable.SetDefault();
                return null;
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Walks top-level hardware in order and returns the first match; if two controls shared an
        /// identifier, the first one found wins.
        /// </summary>
        private static ISensor? FindControl(Computer computer, string identifier)
        {
            foreach (IHardware hardware in computer.Hardware)
            {
                ISensor? found = FindControlRecursive(hardware, identifier);
                if (found is not null)
                {
                    return found;
                }
            }
            return null;
        }

        private static ISensor? FindControlRecursive(IHardware hardware, string identifier)
        {
            // The search is depth-first: a hardware node's own sensors are checked before its
            // sub-hardware.
            foreach (ISensor sensor in hardware.Sensors)
            {
                if (sensor.SensorType == SensorType.Control
                    && string.Equals(sensor.Identifier.ToString(), identifier, StringComparison.Ordinal))
                {
                    return sensor;
                }
            }
            foreach (IHardware sub in hardware.SubHardware)
            {
                ISensor? found = FindControlRecursive(sub, identifier);
                if (found is not null)
                {
                    return found;
                }
            }
            return null;
        }

        private static void CollectFans(IHardware hardware, List<FanChannel> output)
        {
            foreach (ISensor sensor in hardware.Sensors)
            {
                // Only Control sensors become channels; one whose Control object is null is still
                // listed, marked not writable, and setting it throws.
                if (sensor.SensorType == SensorType.Control)
                {
                    var writable = sensor.Control is not null;
                    // The RPM search looks only at this node's own sensors, not at its
                    // sub-hardware.
                    int? rpm = FindPairedRpm(hardware, sensor);
                    var identifier = sensor.Identifier.ToString();
                    output.Add(new FanChannel(
                        Id: identifier,
                        Name: FanNameFormatter.Friendly(identifier, sensor.Name),
                        IsWritable: writable,
                        CurrentRpm: rpm,
                        ProviderId: Id,
                        RawName: $"{hardware.Name} — {sensor.Name}"));
                }
            }
            // Recursion includes fans on sub-hardware, listed after the parent's own.
            foreach (IHardware sub in hardware.SubHardware)
            {
                CollectFans(sub, output);
            }
        }

        /// <summary>
        /// Pairs a fan's reported RPM from a Fan sensor on the same header.
        /// </summary>
        private static int? FindPairedRpm(IHardware hardware, ISensor control)
        {
            // Pairs by sensor name, ignoring case, and takes the first Fan sensor that has a
            // reading; a name match without a value is skipped.
            foreach (ISensor sensor in hardware.Sensors)
            {
                if (sensor.SensorType == SensorType.Fan
                    && string.Equals(sensor.Name, control.Name, StringComparison.OrdinalIgnoreCase)
                    && sensor.Value is { } rpm)
                {
                    // The float reading is truncated toward zero, so 1234.7 becomes 1234; null
                    // means no paired reading was found.
                    return (int)rpm;
                }
            }
            return null;
        }
    }
}
