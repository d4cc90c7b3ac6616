/*
 * Exposes a fixed, shared list of two effect instances and finds one by id.
 */
using System.Collections.Generic;
using System.Linq;
using LedProjekt.Core.Effects;

namespace LedProjekt.App.FxControl;

public static class HostEffectCatalog
{
    public static IReadOnlyList<IEffect> All { get; } =
    [
        new AmbilightEffect(),
        new AudioPulseEffect(),
    ];

    public static IEffect? Find(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // The id match ignores case, the first match wins, and no match gives null.
        return All.FirstOrDefault(e => string.Equals(e.Id, id, System.StringComparison.OrdinalIgnoreCase));
    }
}
