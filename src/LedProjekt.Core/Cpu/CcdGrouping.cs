namespace LedProjekt.Core.Cpu;

using System.Numerics;

/// <summary>
/// Ein Kernel-Eintrag eines Caches.
/// </summary>
/// <param name="Level">1-basierte Cache-Stufe.</param>
/// <param name="SizeBytes">Größe des Caches in Bytes.</param>
/// <param name="Group">Prozessorgruppe der Maske.</param>
/// <param name="ProcessorMask">Bit <c>n</c> = logischer Prozessor <c>n</c> der Gruppe.</param>
public readonly record struct CacheDescriptor(int Level, long SizeBytes, ushort Group, ulong ProcessorMask);

/// <summary>
/// Ein Kernel-Eintrag eines physischen Kerns.
/// </summary>
/// <param name="Group">Prozessorgruppe der Maske.</param>
/// <param name="ProcessorMask">Bit <c>n</c> = logischer Prozessor <c>n</c> der Gruppe.</param>
public readonly record struct CoreDescriptor(ushort Group, ulong ProcessorMask);

/// <summary>
/// Ordnet logische Prozessoren der unter ihnen geteilten Level-3-Cache-Maske zu.
/// </summary>
public static class CcdGrouping
{
    /// <summary>
    /// Mindestverhältnis der größten zur kleinsten L3-Größe, ab dem die größte Instanz
    /// als V-Cache gilt.
    /// </summary>
    private const double VCacheSizeRatio = 1.5;

    /// <summary>
    /// Baut die CCD-Aufzählung aus unsortierten Kernel-Einträgen.
    ///
    /// <para>
    /// <b>V-Cache-Kennung:</b> die größte L3-Instanz trägt den V-Cache
    /// (<see cref="CcdInfo.HasVCache"/>) — <em>aber nur, wenn deren Größe mindestens
    /// <see cref="VCacheSizeRatio"/> mal die kleinste ist</em>; bei gleich großen Instanzen
    /// gibt es keinen V-Cache.
    /// </para>
    /// </summary>
    public static IReadOnlyList<CcdInfo> Build(
        IEnumerable<CacheDescriptor> caches,
        IEnumerable<CoreDescriptor> cores)
    {
        // Dies come only from level-3 entries with a non-empty mask; core entries just split them
        // into physical cores.
        ArgumentNullException.ThrowIfNull(caches);
        ArgumentNullException.ThrowIfNull(cores);

        // Dedup je Gruppe und Maske mit größter bekannter Größe, sortiert nach Gruppe und
        // dem niedrigsten gesetzten Bit der Maske.
        var ccdCaches = caches
            .Where(c => c.Level == 3 && c.ProcessorMask != 0)
            .GroupBy(c => (c.Group, c.ProcessorMask))
            .Select(g => new CacheDescriptor(3, g.Max(c => c.SizeBytes), g.Key.Group, g.Key.ProcessorMask))
            .OrderBy(c => c.Group)
            .ThenBy(c => LowestBit(c.ProcessorMask))
            .ToList();

        if (ccdCaches.Count == 0)
        {
            return Array.Empty<CcdInfo>();
        }

        // Nur benutzbare Kern-Einträge (Mask != 0)
        var coreList = cores.Where(c => c.ProcessorMask != 0).ToList();

        var extremeSize = ccdCaches.Max(c => c.SizeBytes);
        var minSize = ccdCaches.Min(c => c.SizeBytes);
        // For example, 96 MB against 32 MB is a ratio of 3 and is marked, while 32 MB against 32
        // MB is not; with one die the ratio is 1, so it is never marked.
        var vcacheIsClearlyBigger = extremeSize >= minSize * VCacheSizeRatio;

        var built = new List<CcdInfo>(ccdCaches.Count);
        // Physical-core indices run on across dies instead of restarting for each die.
        var nextGlobalPhysicalIndex = 0;

        for (var ccdIndex = 0; ccdIndex < ccdCaches.Count; ccdIndex++)
        {
            var cache = ccdCaches[ccdIndex];

            // Schnittmengen auf diese Masken-Geometrie einschränken
            var matchingCores = coreList
                .Where(c => c.Group == cache.Group && (c.ProcessorMask & cache.ProcessorMask) != 0)
                .OrderBy(c => LowestBit(c.ProcessorMask))
                .ToList();

            var physicalCores = new List<PhysicalCore>();

            foreach (var core in matchingCores)
            {
                // A core mask that reaches past this cache is cut down to the cache's processors.
                var mask = core.ProcessorMask & cache.ProcessorMask;
                var lps = Expand(cache.Group, mask);
                physicalCores.Add(new PhysicalCore(nextGlobalPhysicalIndex++, lps));
            }

            built.Add(new CcdInfo(
                ccdIndex,
                cache.SizeBytes,
                physicalCores,
                Expand(cache.Group, cache.ProcessorMask),
                vcacheIsClearlyBigger && cache.SizeBytes == extremeSize));
        }

        return built;
    }

    private static List<LogicalProcessor> Expand(ushort group, ulong mask)
    {
        var lps = new List<LogicalProcessor>(BitOperations.PopCount(mask));

        for (var bit = 0; bit < 64; bit++)
        {
            if ((mask & (1UL << bit)) != 0)
            {
                // The bit number fits in a byte because it is at most 63.
                lps.Add(new LogicalProcessor(group, (byte)bit));
            }
        }

        return lps;
    }

    private static int LowestBit(ulong mask)
    {
        // An empty mask returns 64, so it sorts after any real processor.
        return mask != 0 ? BitOperations.TrailingZeroCount(mask) : 64;
    }
}
