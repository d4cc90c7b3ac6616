/*
 * Turns named temperature sensors into a map from zero-based CCD index to Celsius by reading the
 * die number from each sensor name. Map skips sensors with no value or an empty name.
 */
using System.Globalization;

namespace LedProjekt.Core.Cpu;

public static class CcdTemperatureMapper
{
    public static IReadOnlyDictionary<int, double> Map(
        IEnumerable<(string Name, double? Value)> sensors)
    {
        ArgumentNullException.ThrowIfNull(sensors);

        var byCcd = new Dictionary<int, double>();
        foreach (var (name, value) in sensors)
        {
            if (value is not { } celsius || string.IsNullOrEmpty(name))
                continue;

            // The first reading per index wins, so a later duplicate such as a second "CCD1"
            // sensor is ignored.
            if (TryParseDieIndex(name, out var index) && !byCcd.ContainsKey(index))
                byCcd[index] = celsius;
        }

        return byCcd;
    }

    public static bool TryParseDieIndex(string sensorName, out int index)
    {
        index = -1;
        var ccd = sensorName.IndexOf("CCD", StringComparison.OrdinalIgnoreCase);
        if (ccd < 0) return false;

        // Digits must follow the first "CCD" directly: "CCD2 (Tdie)" yields 2, while "CCD_1"
        // fails.
        var digitStart = ccd + 3;
        var end = digitStart;
        while (end < sensorName.Length && char.IsAsciiDigit(sensorName[end]))
            end++;

        if (end == digitStart) return false;
        // A trailing underscore or letter, as in "CCD1_Temp" or "CCD1a", rejects the name.
        if (end < sensorName.Length && (sensorName[end] == '_' || char.IsAsciiLetter(sensorName[end])))
            return false;

        if (!int.TryParse(sensorName.AsSpan(digitStart, end - digitStart),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < 1)
            return false;

        // Names count from 1, so "CCD1" maps to index 0 and "CCD0" is rejected.
        index = number - 1;
        return true;
    }
}
