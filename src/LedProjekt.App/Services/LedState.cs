using LedProjekt.Core;
namespace LedProjekt.App.Services
{
    /// <summary>Aktueller LED-Zustand.</summary>
    public sealed record LedState(RgbColor Color, double Brightness, double Speed, string Mode, string EffectId);
}
