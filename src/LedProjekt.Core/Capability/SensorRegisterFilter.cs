namespace LedProjekt.Core.Capability;

/// <summary>
/// Register-Bereinigung fest verdrahtet ohne Nutzeroption.
/// LHM meldet neben Livewerten auch STATISCHE Grenz-Register
/// (z. B. CPU Package CRITICAL 115 °C) als eigene Messzeilen — ungefiltert
/// erscheint °C doppelt (112 + 115).
/// </summary>
public static class SensorRegisterFilter
{
    /// <summary>
    /// Matched as case-insensitive substrings anywhere in the name, so any sensor whose name
    /// contains one of these words is dropped.
    /// </summary>
    private static readonly string[] StaticNameTokens =
    [
        "critical",
        "limit",
        "resolution",
        "tjmax",
        "tj max"
    ];

    /// <summary>
    /// Wahr, wenn <paramref name="sensorName"/> ein statisches
    /// Grenz-/Auflösungs-Register ist, das kein Livewert sein kann.
    /// </summary>
    public static bool IsStaticRegister(string sensorName)
    {
        if (string.IsNullOrEmpty(sensorName))
        {
            // Null or empty names are kept, never treated as static.
            return false;
        }
        foreach (string token in StaticNameTokens)
        {
            if (sensorName.Contains(
                    token,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
