/*
 * Turns LibreHardwareMonitor sensors into sensor channels and timestamped value snapshots. Both
 * paths walk every hardware entry and its sub-hardware through the host's RefreshAndRead on a
 * worker thread. They apply the same kind mapping and the same temperature filter, and both key on
 * the sensor identifier string. So snapshot keys line up with the ids of the enumerated channels.
 */
using LedProjekt.Core;
using LedProjekt.Core.Capability;
using LedProjekt.Hardware.Lhm;
using LibreHardwareMonitor.Hardware;

namespace LedProjekt.Hardware.Providers
{
    public sealed class LhmSensorProvider : ISensorProvider
    {
        public const string Id = "lhm-sensors";
        private readonly LhmComputerHost _host;

        public LhmSensorProvider(LhmComputerHost host)
        {
            _host = host;
        }

        public string ProviderId => Id;

        /// <summary>Exposes the host so the fan provider can share the driver.</summary>
        public LhmComputerHost Host => _host;

        public Task<bool> IsAvailableAsync(CancellationToken cancellationToken)
        {
            // Unlike the other calls here, this reads the computer directly rather than through
            // Read or RefreshAndRead; any exception counts as unavailable.
            try { return Task.FromResult(_host.GetComputer().Hardware.Count > 0); }
            catch (Exception) { return Task.FromResult(false); }
        }

        public Task<IReadOnlyList<SensorChannel>> EnumerateSensorsAsync(CancellationToken cancellationToken)
        {
            // The token can only stop the work before it starts.
            return Task.Run<IReadOnlyList<SensorChannel>>(() => _host.RefreshAndRead<IReadOnlyList<SensorChannel>>(computer =>
            {
                var sensors = new List<SensorChannel>();
                foreach (IHardware hardware in computer.Hardware)
                { CollectSensors(hardware, sensors); }
                return sensors;
            }),
                cancellationToken);
        }

        public Task<SensorSnapshot> GetSnapshotAsync(CancellationToken cancellationToken)
        {
            return Task.Run<SensorSnapshot>(() => _host.RefreshAndRead<SensorSnapshot>(computer =>
            {
                var values = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (IHardware hardware in computer.Hardware)
                { CollectValues(hardware, values); }
                // The timestamp is taken after all values have been collected.
                return new SensorSnapshot(DateTimeOffset.UtcNow, values);
            }),
                cancellationToken);
        }

        private static void CollectSensors(IHardware hardware, List<SensorChannel> output)
        {
            foreach (ISensor sensor in hardware.Sensors)
            {
                // Sensor types outside the six mapped ones, such as Control, map to null and are
                // skipped.
                SensorKind? kind = MapKind(sensor.SensorType);
                if (kind is not null)
                {
                    // Drops temperature sensors whose names IsStaticRegister flags; sensors of
                    // other kinds are never filtered.
                    if (kind != SensorKind.Temperature || !SensorRegisterFilter.IsStaticRegister(sensor.Name))
                    {
                        // A sensor is listed even without a reading, with CurrentValue null in
                        // that case.
                        output.Add(new SensorChannel(
                        Id: sensor.Identifier.ToString(),
                        Name: BuildName(hardware, sensor),
                        Kind: kind.Value,
                        Unit: GetUnit(sensor.SensorType),
                        ProviderId: Id,
                        CurrentValue: sensor.Value is float value ? value : null));
                    }
                }
            }
            foreach (IHardware sub in hardware.SubHardware)
            { CollectSensors(sub, output); }
        }

        private static void CollectValues(IHardware hardware, Dictionary<string, double> output)
        {
            foreach (ISensor sensor in hardware.Sensors)
            {
                SensorKind? kind = MapKind(sensor.SensorType);
                float? value = sensor.Value;
                // Snapshots leave out sensors with no reading, so a listed channel may have no key
                // in a given snapshot.
                if (kind is not null && value is not null)
                {
                    if (kind != SensorKind.Temperature || !SensorRegisterFilter.IsStaticRegister(sensor.Name))
                    {
                        // The indexer overwrites, so a repeated identifier keeps the last value
                        // seen in the walk.
                        output[sensor.Identifier.ToString()] = value.Value;
                    }
                }
            }
            foreach (IHardware sub in hardware.SubHardware)
            { CollectValues(sub, output); }
        }

        private static SensorKind? MapKind(SensorType type)
        {
            return type switch
            {
                SensorType.Temperature => SensorKind.Temperature,
                SensorType.Fan => SensorKind.Fan,
                SensorType.Load => SensorKind.Usage,
                SensorType.Voltage => SensorKind.Voltage,
                SensorType.Clock => SensorKind.Clock,
                SensorType.Power => SensorKind.Power,
                _ => null,
            };
        }

        private static string GetUnit(SensorType type)
        {
            // Covers the same cases as MapKind, so every mapped kind gets a unit; the empty
            // fallback applies only to types the collectors already skip.
            return type switch
            {
                SensorType.Temperature => "°C",
                SensorType.Fan => "RPM",
                SensorType.Load => "%",
                SensorType.Voltage => "V",
                SensorType.Clock => "MHz",
                SensorType.Power => "W",
                _ => string.Empty,
            };
        }

        private static string BuildName(IHardware hardware, ISensor sensor)
        {
            // Uses the name of the node the sensor sits on, which for sub-hardware is the
            // sub-hardware's own name.
            return hardware.Name + " — " + sensor.Name;
        }
    }
}
