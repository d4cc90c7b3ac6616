/*
 * Picks the LED writer: devices marked "asus-aura-direct" go to that provider when it was
 * supplied, and every other case goes to OpenRGB. Resolve never returns null.
 */
using LedProjekt.Core.Capability;
using LedProjekt.Hardware.Providers;

namespace LedProjekt.App.Services
{
    /// <summary>Resolves the right writer for a device.</summary>
    public sealed class LedProviderRouter
    {
        private readonly ILedProvider _openRgb;
        private readonly ILedProvider? _auraDirect;

        public LedProviderRouter(ILedProvider openRgb, ILedProvider? auraDirect)
        {
            _openRgb = openRgb;
            _auraDirect = auraDirect;
        }

        public ILedProvider Resolve(LedDevice device) =>
            (device.ProviderId == "asus-aura-direct" && _auraDirect is not null) ? _auraDirect : _openRgb;

        /// <summary>
        /// Unlike Resolve, this has no fallback: unknown ids, and "asus-aura-direct" when no such
        /// provider was given, return null.
        /// </summary>
        public ILedProvider? ResolveById(string providerId) =>
            providerId switch
            {
                "asus-aura-direct" => _auraDirect,
                "openrgb" => _openRgb,
                _ => null,
            };
    }
}
