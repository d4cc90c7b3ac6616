/*
 * Abstracts a fan-control backend named by ProviderId: it reports availability, lists FanChannel
 * entries, and sets a channel to a PWM percent or back to automatic control.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LedProjekt.Core.Capability;

namespace LedProjekt.Hardware.Providers;

public interface IFanProvider
{
    string ProviderId { get; }
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<FanChannel>> EnumerateFansAsync(CancellationToken cancellationToken);
    Task SetFanPwmAsync(FanChannel fan, double percent, CancellationToken cancellationToken);
    Task SetFanAutoAsync(FanChannel fan, CancellationToken cancellationToken);
}
