/*
 * Reads per-logical-processor load, parking state and clock through the Windows PDH
 * performance-counter API. TryOpen opens one query and adds wildcard counters to it: load is
 * required, while parking and clock are optional. Sample collects the query, turns each counter
 * into a map keyed by processor group and number through Read, and joins the maps into samples.
 * The query handle and the primed flag are shared state, so Sample yields nothing until TryOpen
 * has succeeded and one collection has primed it. Dispose closes the query.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LedProjekt.Core.Cpu;

namespace LedProjekt.Hardware.Cpu;

/// <summary>
/// Per-logical-processor load, parking state and clock from the "Processor Information" performance counters.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PdhProcessorCounters(int baseFrequencyMhz) : IDisposable
{
    /// <summary>
    /// These are PDH format flags and status codes: format as double, don't cap at 100,
    /// PDH_MORE_DATA for a size query that finds the buffer too small, and the highest counter
    /// status (new data, above valid data at 0) that Read accepts.
    /// </summary>
    private const uint PdhFmtDouble = 0x00000200;
    private const uint PdhFmtNoCap100 = 0x00008000;
    private const uint PdhMoreData = 0x800007D2;
    private const uint PdhCstatusNewData = 1;

    /// <summary>
    /// TryOpen fills these handles. Zero means the query or counter is not there, and Sample and
    /// Read then have nothing to read.
    /// </summary>
    private IntPtr _query;
    private IntPtr _load;
    private IntPtr _parking;
    private IntPtr _performance;
    /// <summary>
    /// Rate counters need a previous collection before they give values, so the first successful
    /// collection only sets this flag.
    /// </summary>
    private bool _primed;

    /// <summary>
    /// This mirrors PDH_FMT_COUNTERVALUE. Sequential layout pads after CStatus so that Value falls
    /// at offset 8, as in the native union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FormattedValue
    {
        public uint CStatus;
        public double Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct FormattedValueItem
    {
        /// <summary>
        /// Points into the buffer that Read pins, so it is valid only inside that fixed block.
        /// </summary>
        public char* Name;
        public FormattedValue Value;
    }

    [DllImport("pdh.dll", EntryPoint = "PdhOpenQueryW", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string? dataSource, IntPtr userData, out IntPtr query);

    [DllImport("pdh.dll", EntryPoint = "PdhAddEnglishCounterW", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(IntPtr query, string counterPath, IntPtr userData, out IntPtr counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArrayW")]
    private static extern unsafe uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, byte* items);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(IntPtr query);

    /// <summary>Opens the query; returns <see langword="null"/> on success, otherwise what went wrong.</summary>
    public string? TryOpen()
    {
        try
        {
            uint status = PdhOpenQuery(null, IntPtr.Zero, out _query);
            if (status != 0)
            {
                return $"PdhOpenQuery meldete 0x{status:X8}";
            }

            // % Processor Utility (Windows 8 and later) matches Task Manager; % Processor Time is the fallback.
            status = PdhAddEnglishCounter(_query, @"\Processor Information(*)\% Processor Utility", IntPtr.Zero, out _load);
            if (status != 0)
            {
                status = PdhAddEnglishCounter(_query, @"\Processor Information(*)\% Processor Time", IntPtr.Zero, out _load);
            }

            // Reached only when both load counters failed.
            if (status != 0)
            {
                return $@"Zähler '\Processor Information(*)\% Processor Time' fehlt (0x{status:X8})";
            }

            // Parking and clock are optional: without them samples report unparked and no MHz.
            if (PdhAddEnglishCounter(_query, @"\Processor Information(*)\Parking Status", IntPtr.Zero, out _parking) != 0)
            {
                // Forced to zero whatever the failed call wrote, so Read returns an empty map and
                // every sample reads unparked.
                _parking = IntPtr.Zero;
            }

            if (PdhAddEnglishCounter(_query, @"\Processor Information(*)\% Processor Performance", IntPtr.Zero, out _performance) != 0)
            {
                _performance = IntPtr.Zero;
            }

            return null;
        }
        catch (DllNotFoundException)
        {
            return "pdh.dll ist nicht vorhanden (nur unter Windows)";
        }
        catch (EntryPointNotFoundException ex)
        {
            return $"pdh.dll ist unvollständig ({ex.Message})";
        }
    }

    /// <summary>
    /// One sample per logical processor. Rate counters need two reads, so the first call only collects and returns
    /// an empty list.
    /// </summary>
    public IReadOnlyList<ProcessorSample> Sample()
    {
        // No query or a failed collection returns an empty list, the same as the priming call, so
        // callers can't tell these cases apart.
        if (_query == IntPtr.Zero || PdhCollectQueryData(_query) != 0)
        {
            return [];
        }

        if (!_primed)
        {
            _primed = true;
            return [];
        }

        // All three maps come from the one collection above, so they describe the same interval.
        Dictionary<LogicalProcessor, double> load = Read(_load, PdhFmtDouble);
        Dictionary<LogicalProcessor, double> parking = Read(_parking, PdhFmtDouble);
        // Performance exceeds 100 % while boosting, so it is read uncapped.
        Dictionary<LogicalProcessor, double> performance = Read(_performance, PdhFmtDouble | PdhFmtNoCap100);

        var samples = new List<ProcessorSample>(load.Count);
        // Only processors present in the load map produce samples, ordered by GlobalIndex. A
        // processor found only in the parking or performance map is dropped.
        foreach ((LogicalProcessor processor, double percent) in load.OrderBy(p => p.Key.GlobalIndex))
        {
            // Clock is the base frequency scaled by the performance percentage: 3600 MHz at 125 %
            // gives 3600 * 125 / 100 = 4500 MHz. A base of 0 or less, or no performance value for
            // this processor, gives null.
            double? mhz = baseFrequencyMhz > 0 && performance.TryGetValue(processor, out double perf)
                ? baseFrequencyMhz * perf / 100
                : null;
            // A processor missing from the parking map reads 0 and counts as unparked. A value of
            // 1 or more counts as parked.
            samples.Add(new ProcessorSample(processor, percent, parking.GetValueOrDefault(processor) >= 1, mhz));
        }

        return samples;
    }

    /// <summary>Reads a wildcard counter keyed by its "group,number" instances; "_Total" instances are skipped.</summary>
    private static unsafe Dictionary<LogicalProcessor, double> Read(IntPtr counter, uint format)
    {
        var values = new Dictionary<LogicalProcessor, double>();
        uint size = 0;
        // The first call passes no buffer and size 0 to learn the needed size. Any status other
        // than PDH_MORE_DATA, success included, gives an empty map.
        if (counter == IntPtr.Zero || PdhGetFormattedCounterArray(counter, format, ref size, out _, null) != PdhMoreData)
        {
            return values;
        }

        var buffer = new byte[size];
        fixed (byte* start = buffer)
        {
            // The second call fills the pinned buffer. The item array starts at its beginning, and
            // the names the items point to lie further on in the same buffer.
            if (PdhGetFormattedCounterArray(counter, format, ref size, out uint count, start) != 0)
            {
                return values;
            }

            var items = (FormattedValueItem*)start;
            for (int i = 0; i < count; i++)
            {
                string[] parts = new string(items[i].Name).Split(',');
                // An instance name such as "0,3" becomes group 0, number 3. "_Total" fails the
                // split and "0,_Total" fails the byte parse, so both are skipped, as are items
                // whose status is above new data.
                if (items[i].Value.CStatus <= PdhCstatusNewData && parts.Length == 2
                    && ushort.TryParse(parts[0], out ushort group) && byte.TryParse(parts[1], out byte number))
                {
                    // A repeated instance name overwrites the earlier value.
                    values[new LogicalProcessor(group, number)] = items[i].Value.Value;
                }
            }
        }

        return values;
    }

    public void Dispose()
    {
        // Closing the query also closes its counters.
        if (_query != IntPtr.Zero)
        {
            // Zeroing the handle makes a second Dispose do nothing and makes later Sample calls
            // return empty lists.
            PdhCloseQuery(_query);
            _query = IntPtr.Zero;
        }
    }
}
