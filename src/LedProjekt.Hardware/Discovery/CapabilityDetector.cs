/*
 * Builds a capability matrix by asking the LED providers, then the fan providers, then the sensor
 * providers, one at a time, whether each is available, and collecting what the available ones
 * enumerate. The provider lists are fixed when the detector is constructed. Each completed
 * RunAsync replaces the cached matrix returned by Latest. The first completed run also completes
 * FirstMatrixAsync, which later runs leave unchanged.
 */
using LedProjekt.Core.Capability;
using LedProjekt.Hardware.Providers;

namespace LedProjekt.Hardware.Discovery;

/// <summary>
/// Asks every registered provider for its view of the machine, merges the responses into a
/// <see cref="CapabilityMatrix"/> and publishes it.
/// </summary>
public sealed class CapabilityDetector
{
    private readonly IReadOnlyList<ILedProvider> _ledProviders;
    private readonly IReadOnlyList<IFanProvider> _fanProviders;
    private readonly IReadOnlyList<ISensorProvider> _sensorProviders;
    private readonly Lock _cacheGate = new();

    private CapabilityMatrix _latest;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting the first matrix does not run inline
    /// inside Publish on the thread finishing RunAsync.
    /// </summary>
    private readonly TaskCompletionSource<CapabilityMatrix> _firstReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public CapabilityDetector(
        IEnumerable<ILedProvider> ledProviders,
        IEnumerable<IFanProvider> fanProviders,
        IEnumerable<ISensorProvider> sensorProviders)
    {
        // Each sequence is enumerated once here, so later changes to the source collections do not
        // reach the detector.
        List<ILedProvider> leds = [];
        leds.AddRange(ledProviders);
        _ledProviders = leds.AsReadOnly();
        List<IFanProvider> fans = [];
        fans.AddRange(fanProviders);
        _fanProviders = fans.AsReadOnly();
        List<ISensorProvider> sensors = [];
        sensors.AddRange(sensorProviders);
        _sensorProviders = sensors.AsReadOnly();
    }

    /// <summary>The most recent aggregated matrix. <see langword="null"/> until the first run finishes.</summary>
    public CapabilityMatrix Latest
    {
        get { using (_cacheGate.EnterScope()) { return _latest; } }
    }

    /// <summary>
    /// Completes with the first published matrix.
    /// </summary>
    public Task<CapabilityMatrix> FirstMatrixAsync => _firstReady.Task;

    /// <summary>
    /// Queries all available providers one after another and returns the merged matrix.
    /// </summary>
    public async Task<CapabilityMatrix> RunAsync(CancellationToken cancellationToken = default)
    {
        List<LedDevice> leds = [];
        List<FanChannel> fans = [];
        List<SensorChannel> sensors = [];

        foreach (ILedProvider provider in _ledProviders)
        {
            // An unavailable provider is skipped without being enumerated. An exception from any
            // provider ends the run before Publish, leaving Latest and FirstMatrixAsync as they
            // were.
            if (!await provider.IsAvailableAsync(cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            leds.AddRange(await provider.EnumerateDevicesAsync(cancellationToken).ConfigureAwait(false));
        }

        foreach (IFanProvider provider in _fanProviders)
        {
            if (!await provider.IsAvailableAsync(cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            fans.AddRange(await provider.EnumerateFansAsync(cancellationToken).ConfigureAwait(false));
        }

        foreach (ISensorProvider provider in _sensorProviders)
        {
            if (!await provider.IsAvailableAsync(cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            sensors.AddRange(await provider.EnumerateSensorsAsync(cancellationToken).ConfigureAwait(false));
        }

        CapabilityMatrix matrix = new(leds, fans, sensors);
        Publish(matrix);

        return matrix;
    }

    private void Publish(CapabilityMatrix matrix)
    {
        using (_cacheGate.EnterScope())
        {
            _latest = matrix;
        }

        // TrySetResult succeeds only on the first publish, so FirstMatrixAsync keeps the first
        // matrix while Latest follows every later run. The call sits outside the lock.
        _firstReady.TrySetResult(matrix);
    }
}
