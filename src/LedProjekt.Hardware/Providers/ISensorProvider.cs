/*
 * Abstracts a sensor backend named by ProviderId: it reports availability, lists SensorChannel
 * entries and returns a SensorSnapshot, each call cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LedProjekt.Core.Capability;

namespace LedProjekt.Hardware.Providers;

public interface ISensorProvider
{
    string ProviderId { get; }
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<SensorChannel>> EnumerateSensorsAsync(CancellationToken cancellationToken);
    Task<SensorSnapshot> GetSnapshotAsync(CancellationToken cancellationToken);
}
