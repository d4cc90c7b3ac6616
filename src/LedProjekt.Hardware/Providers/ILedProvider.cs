/*
 * Abstracts a source of LED hardware named by ProviderId: an availability check, device
 * enumeration and setting one device to a single RgbColor, all cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LedProjekt.Core;
using LedProjekt.Core.Capability;

namespace LedProjekt.Hardware.Providers;

public interface ILedProvider
{
    string ProviderId { get; }
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<LedDevice>> EnumerateDevicesAsync(CancellationToken cancellationToken);
    Task SetSolidColorAsync(LedDevice device, RgbColor color, CancellationToken cancellationToken);
}
