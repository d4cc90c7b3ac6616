namespace LedProjekt.Core.Capability;

/// <summary>
/// Anzeigenamen für Fan-Kanäle aus der Kanalkennung
/// (Id, RawName). Kanal 0 (fan_1) = „CPU Fan"; als GPU markierte Kanäle
/// (Id/RawName) = „GPU Fan"; übrige Kanäle „System Fan N". Namen sind
/// nur Anzeige.
/// </summary>
public static class FanNameFormatter
{
    public static string Friendly(string id, string rawName)
    {
        ArgumentNullException.ThrowIfNull(id);
        // Kanal-Index robust aus Id (.../control/<n>) oder RawName (#n).
        int index = ChannelIndex(id, rawName);
        // A null rawName counts as not GPU.
        bool gpu = id.Contains("/gpu-", StringComparison.OrdinalIgnoreCase)
            || rawName?.Contains("GPU", StringComparison.OrdinalIgnoreCase) == true;
        if (gpu)
        {
            return index < 1 ? "GPU Fan" : $"GPU Fan {index}";
        }
        // Index 0 and the unknown index -1 both map to CPU Fan; .../control/2 gives "System Fan
        // 2".
        return index > 0 ? $"System Fan {index}" : "CPU Fan";
    }

    private static int ChannelIndex(string id, string rawName)
    {
        int c = id.LastIndexOf("/control/", StringComparison.OrdinalIgnoreCase);
        if (c >= 0)
        {
            string tail = id[(c + "/control/".Length)..];
            int digits = 0;
            while (digits < tail.Length && char.IsDigit(tail[digits])) { digits++; }
            // A digit run too long for int fails TryParse and falls through to RawName.
            if (digits > 0 && int.TryParse(tail[..digits], out int n))
            {
                return n;
            }
        }
        if (!string.IsNullOrEmpty(rawName))
        {
            int h = rawName.LastIndexOf('#');
            if (h >= 0 && h + 1 < rawName.Length
                && int.TryParse(rawName[(h + 1)..].Trim(), out int n))
            {
                // Makes the #n count zero-based: "Fan #3" gives 2, like the /control/ index.
                return n - 1; // #1 = Steueranalog 0 (fan_1 = #1)
            }
        }
        return -1;
    }
}
