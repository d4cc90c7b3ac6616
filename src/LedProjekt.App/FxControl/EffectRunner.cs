/*
 * Wraps a LedController so callers can start and stop effects synchronously by blocking on its
 * async methods. Each controller message goes to the log action and then to StatusChanged
 * handlers. Disposal passes straight to the controller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LedProjekt.App.Services;
using LedProjekt.Core.Capability;
using LedProjekt.Core.Effects;
using LedProjekt.Hardware.Providers;

namespace LedProjekt.App.FxControl;

public sealed class EffectRunner : IDisposable, IAsyncDisposable
{
    public event EventHandler<string>? StatusChanged;

    public LedController Controller { get; }

    public EffectRunner(Func<string, ILedProvider?> providerResolver, Action<string> log)
    {
        // Logging runs before the event is raised, so handlers only see messages already logged.
        Controller = new LedController(providerResolver, message =>
        {
            log(message);
            StatusChanged?.Invoke(this, message);
        });
    }

    public bool IsRunning => Controller.IsRunning;

    public void Start(IEnumerable<LedDevice> targets, IEffect effect, EffectContext ctx, Func<double?>? tempProvider = null)
    {
        // Blocks the calling thread until the start finishes; GetResult rethrows any failure
        // unwrapped.
        Controller.StartEffectAsync(targets, effect, ctx, tempProvider).GetAwaiter().GetResult();
    }

    public void Stop()
    {
        Controller.StopAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        Controller.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        return Controller.DisposeAsync();
    }
}
