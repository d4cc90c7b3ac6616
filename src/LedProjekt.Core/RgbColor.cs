namespace LedProjekt.Core;

/// <summary>RGB color value, 0–255 per channel.</summary>
public readonly record struct RgbColor(byte R, byte G, byte B)
{
    /// <summary>Full black.</summary>
    public static RgbColor Black { get; } = new(0, 0, 0);

    /// <summary>Full white.</summary>
    public static RgbColor White { get; } = new(255, 255, 255);

    /// <summary>Packs color into a 32-bit integer (RGB format).</summary>
    public uint ToUInt32() => ((uint)R << 16) | ((uint)G << 8) | B;

    /// <summary>Parses hex string (#RRGGBB or RRGGBB) into a color.</summary>
    public static RgbColor FromHex(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        // Only one leading '#' is removed, so "##FF8000" fails the length check below.
        var cleaned = hex.StartsWith('#') ? hex[1..] : hex;
        if (cleaned.Length != 6)
            throw new ArgumentException(
                $"Hex color must be 6 characters, got '{hex}'.", nameof(hex));
        try
        {
            // Each pair is read as base-16, so "#FF8000" gives R=255, G=128, B=0.
            return new RgbColor(
                Convert.ToByte(cleaned[..2], 16),
                Convert.ToByte(cleaned[2..4], 16),
                Convert.ToByte(cleaned[4..6], 16));
        }
        catch (FormatException ex)
        {
            // Non-hex characters are rethrown as ArgumentException, so callers handle one
            // exception type for all bad input.
            throw new ArgumentException(
                $"Hex color contains invalid characters, got '{hex}'.", nameof(hex), ex);
        }
    }

    /// <summary>Converts color to hex string format (#RRGGBB).</summary>
    public string ToHex() => $"#{R:X2}{G:X2}{B:X2}";
}
