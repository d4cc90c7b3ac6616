namespace LedProjekt.Core.Cpu;

using System.Globalization;

/// <summary>
/// Bestimmt, welche <em>einzelne</em> CCD die Last trägt — für die Main-Entry-Anzeige.
/// Der größte Gewinn gegenüber der Gesamt-CPU-Zahl auf einem Dual-CCD-Part: man sieht,
/// ob gerade ein Spiel auf dem V-Cache-Die läuft oder die E/A eines Browsertabs auf dem
/// Frequenz-Die.
/// </summary>
public static class CcdActivityResolver
{
    /// <summary>Schwelle: darunter ist das System für die Anzeige im Leerlauf.</summary>
    public const double MinimumBusyLoadPercent = 8.0;

    /// <summary>Verhältnis, ab dem ein Die die Last "trägt".</summary>
    public const double DominanceRatio = 1.8;

    /// <summary>
    /// Mindest-Vorsprung in Prozentpunkten, den der führende Die vor dem zweiten haben muss,
    /// damit er als Lastträger gilt.
    /// </summary>
    public const double DominanceGapPercent = 10.0;

    /// <summary>
    /// Haltebereich: wer schon dominiert, fällt nur unter diese Schwelle in den Leerlauf
    /// (Hysterese gegen Sichtflackern).
    /// </summary>
    public const double HoldBusyLoadPercent = 1.5;

    /// <summary>
    /// Leitet die CCD-Aktivität aus einzelnen CCD-Lasten ab.
    /// </summary>
    /// <param name="ccds">Messbare / erkannte CCDs (<see cref="CcdLoad"/>); darf leer sein.</param>
    /// <param name="previous">
    /// Vorherige Entscheidung für die Hysterese. <c>null</c> oder eine Entscheidung ohne CCD reißt sie ab.
    /// </param>
    /// <returns>Entscheidung mit Label.</returns>
    public static CcdActivity Resolve(IReadOnlyList<CcdLoad> ccds, CcdActivity? previous = null)
    {
        // Only the list itself is checked; a null element fails later when its properties are
        // read.
        ArgumentNullException.ThrowIfNull(ccds);

        // An empty list means no die could be formed from the topology, so no CCD index is
        // reported.
        if (ccds.Count == 0)
        {
            return new CcdActivity(null, "Keine CPU-Topologie erkannt.");
        }

        // With a single die there is nothing to compare, so it is named without looking at load or
        // parking.
        if (ccds.Count == 1)
        {
            return new CcdActivity(ccds[0].CcdIndex, "Diese CPU hat nur ein Compute-Die.");
        }

        // Ein gänzlich geparktes Die zählt als "nicht messbar" und wandert in den Hinweis,
        // statt das gemeinsame Label in den Leerlauf zu reißen.
        var active = ccds.Where(c => !c.IsFullyParked).ToList();

        // When every die but one is fully parked, the survivor is reported even below the idle
        // threshold; the text names the parked dies instead of reporting idle.
        if (active.Count == 1 && ccds.Count > 1)
        {
            // Das System dreht sich praktisch um einen einzigen Die.
            var carrier = active[0];
            var parked = string.Join(" + ", ccds.Where(c => c.IsFullyParked).Select(c => $"CCD{c.CcdIndex}"));

            return carrier.AverageLoadPercent < MinimumBusyLoadPercent
                ? new CcdActivity(carrier.CcdIndex, $"{parked} ist geparkt — System im Leerlauf, Windows nutzt nur {carrier.Label}.")
                : new CcdActivity(carrier.CcdIndex, $"{parked} ist geparkt — Windows/AMD-Treiber fährt alles über {carrier.Label}.");
        }

        // Ties keep input order, because OrderByDescending is a stable sort.
        var ranked = ccds.OrderByDescending(c => c.AverageLoadPercent).ToList();
        var top = ranked[0];
        // At least two entries exist here, since the zero and one cases returned earlier.
        var runnerUp = ranked[1];

        // Hysterese: wer zuletzt dominiert hat, fällt erst unter der niedrigeren Halteschwelle
        // in den Leerlauf.
        var isHolding = previous?.CcdIndex is int previousIndex && previousIndex == top.CcdIndex;

        // A die that won last time may stay down to 1.5 %, while a new winner needs 8 %; for
        // example, 5 % keeps a held die but is idle for any other die.
        if (top.AverageLoadPercent < (isHolding ? HoldBusyLoadPercent : MinimumBusyLoadPercent))
        {
            // Returning a null index ends the hold, so the next call needs the full 8 % again.
            return new CcdActivity(null, "System im Leerlauf — kein Die nennenswert belastet.");
        }

        // A held die skips the ratio and gap test, so once chosen it stays chosen until it drops
        // below 1.5 % or another die overtakes it.
        if (isHolding)
        {
            // Between 1.5 % and 8 % the held die keeps its index but gets the weaker "little load"
            // text.
            return !(top.AverageLoadPercent < MinimumBusyLoadPercent)
                ? new CcdActivity(
                    top.CcdIndex,
                    string.Format(CultureInfo.CurrentCulture, "{0} trägt die Last ({1:F0} % vs. {2:F0} % auf CCD{3}).", top.Label, top.AverageLoadPercent, runnerUp.AverageLoadPercent, runnerUp.CcdIndex))
                : new CcdActivity(
                    top.CcdIndex,
                    string.Format(CultureInfo.CurrentCulture, "Wenig Last — was läuft, läuft auf {0} ({1:F0} % vs. {2:F0} % auf CCD{3}).", top.Label, top.AverageLoadPercent, runnerUp.AverageLoadPercent, runnerUp.CcdIndex));
        }

        // This gap is in percentage points, not a ratio: for example, 30 % against 15 % gives a
        // gap of 15 and a ratio of 2.0, so the die dominates.
        var gap = top.AverageLoadPercent - runnerUp.AverageLoadPercent;

        // Das Verhältnis wird nur geprüft, wenn der andere Die überhaupt belastet ist.
        // Der absolute Gap verhindert, dass ein kurzer Burst auf der Gegenseite eine
        // gehaltene Last überstimmt.
        if ((runnerUp.AverageLoadPercent <= 0.01 || top.AverageLoadPercent >= runnerUp.AverageLoadPercent * DominanceRatio)
            && gap >= DominanceGapPercent)
        {
            // Both tests must pass: 12 % against 0 % passes, but 9 % against 4 % fails the
            // 10-point gap despite a ratio above 1.8.
            return new CcdActivity(
                top.CcdIndex,
                string.Format(CultureInfo.CurrentCulture, "{0} trägt die Last ({1:F0} % vs. {2:F0} % auf CCD{3}).", top.Label, top.AverageLoadPercent, runnerUp.AverageLoadPercent, runnerUp.CcdIndex));
        }

        // Without a dominant die the index is null, which also clears any hold for the next call.
        return new CcdActivity(null, string.Format(CultureInfo.CurrentCulture, "Last verteilt sich über beide Dies ({0:F0} % / {1:F0} %).", top.AverageLoadPercent, runnerUp.AverageLoadPercent));
    }

    /// <summary>
    /// Baut aus einer Topologie und einzelnen Samples die <see cref="CcdLoad"/>-Aufzählung.
    /// </summary>
    public static IReadOnlyList<CcdLoad> Aggregate(
        CpuTopology topology,
        IReadOnlyList<ProcessorSample> samples,
        IReadOnlyDictionary<int, double>? temperaturesByCcdIndex = null)
    {
        ArgumentNullException.ThrowIfNull(topology);
        ArgumentNullException.ThrowIfNull(samples);

        // A later sample for the same processor overwrites an earlier one.
        var lookup = new Dictionary<LogicalProcessor, ProcessorSample>(samples.Count);

        foreach (var sample in samples)
        {
            lookup[sample.Processor] = sample;
        }

        var ccds = new List<CcdLoad>(topology.Ccds.Count);

        foreach (var ccd in topology.Ccds)
        {
            double load = 0;
            var peak = 0.0;
            double? effectiveMhz = null;
            var parked = 0;
            var measured = 0;
            var hasFrequency = false;

            foreach (var processor in ccd.LogicalProcessors)
            {
                // Processors without a sample are left out of the average, the parked count and
                // the measured count rather than counted as 0 %.
                if (!lookup.TryGetValue(processor, out var sample))
                {
                    continue;
                }

                measured++;
                load += sample.LoadPercent;
                peak = Math.Max(peak, sample.LoadPercent);
                parked += sample.IsParked ? 1 : 0;

                if (sample.EffectiveMhz is { } mhz)
                {
                    hasFrequency = true;
                    // The highest clock on the die is kept, not an average.
                    effectiveMhz = Math.Max(effectiveMhz ?? 0, mhz);
                }
            }

            double? temperature = null;

            // A die without a sensor entry keeps a null temperature.
            if (temperaturesByCcdIndex?.TryGetValue(ccd.Index, out var sensorTemp) == true)
            {
                temperature = sensorTemp;
            }

            ccds.Add(new CcdLoad(
                ccd.Index,
                ccd.Label,
                ccd.HasVCache,
                measured > 0 ? load / measured : 0,
                peak,
                parked,
                measured,
                hasFrequency ? effectiveMhz : null,
                temperature));
        }

        return ccds;
    }
}
