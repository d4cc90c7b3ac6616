using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LedProjekt.Core.Cpu;
using Microsoft.Win32;

namespace LedProjekt.Hardware.Cpu;

/// <summary>
/// Reads the L3 caches and physical cores from GetLogicalProcessorInformationEx and groups them into dies.
/// </summary>
[SupportedOSPlatform("windows")]
public static class NativeCpuTopology
{
    private const int RelationProcessorCore = 0;
    private const int RelationCache = 2;
    private const int RelationAll = 0xFFFF;
    private const string ProcessorKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool GetLogicalProcessorInformationEx(int relationshipType, byte* buffer, ref uint returnedLength);

    /// <summary>
    /// Returns the topology, or <see cref="CpuTopology.Unknown"/> when Windows cannot be asked or reports no L3 cache.
    /// A <paramref name="processorName"/> of <see langword="null"/> is read from the registry.
    /// </summary>
    public static CpuTopology Detect(string? processorName)
    {
        try
        {
            var caches = new List<CacheDescriptor>();
            var cores = new List<CoreDescriptor>();
            ReadRelations(caches, cores);

            IReadOnlyList<CcdInfo> ccds = CcdGrouping.Build(caches, cores);
            if (ccds.Count == 0)
            {
                return CpuTopology.Unknown;
            }

            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(ProcessorKey);
            string name = string.IsNullOrWhiteSpace(processorName)
                ? (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? CpuTopology.Unknown.ProcessorName
                : processorName;
            int baseMhz = key?.GetValue("~MHz") is int mhz ? mhz : 0;

            return new CpuTopology(name, ccds, baseMhz);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or Win32Exception
                                       or PlatformNotSupportedException or UnauthorizedAccessException
                                       or System.Security.SecurityException)
        {
            // Another OS has no kernel32; CcdMonitor reports the unknown topology as unavailable.
            return CpuTopology.Unknown;
        }
    }

    private static unsafe void ReadRelations(List<CacheDescriptor> caches, List<CoreDescriptor> cores)
    {
        uint length = 0;
        GetLogicalProcessorInformationEx(RelationAll, null, ref length);
        var buffer = new byte[length];

        fixed (byte* start = buffer)
        {
            if (!GetLogicalProcessorInformationEx(RelationAll, start, ref length))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            // Each SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX entry starts with Relationship (int) and Size (uint);
            // the relation body follows at offset 8.
            for (byte* entry = start; entry < start + length; entry += *(uint*)(entry + 4))
            {
                int relation = *(int*)entry;
                if (relation == RelationCache)
                {
                    // CACHE_RELATIONSHIP: Level at 0, CacheSize at 4, GroupCount at 30 (0 before Windows 11 = one mask),
                    // GroupMasks at 32.
                    int level = entry[8];
                    long size = *(uint*)(entry + 12);
                    int count = Math.Max((int)*(ushort*)(entry + 38), 1);
                    for (int i = 0; i < count; i++)
                    {
                        (ushort group, ulong mask) = ReadGroupAffinity(entry + 40, i);
                        caches.Add(new CacheDescriptor(level, size, group, mask));
                    }
                }
                else if (relation == RelationProcessorCore)
                {
                    // PROCESSOR_RELATIONSHIP: GroupCount at 22, GroupMask at 24.
                    int count = *(ushort*)(entry + 30);
                    for (int i = 0; i < count; i++)
                    {
                        (ushort group, ulong mask) = ReadGroupAffinity(entry + 32, i);
                        cores.Add(new CoreDescriptor(group, mask));
                    }
                }
            }
        }
    }

    /// <summary>GROUP_AFFINITY: a pointer-sized Mask, then the Group word and three reserved words.</summary>
    private static unsafe (ushort Group, ulong Mask) ReadGroupAffinity(byte* masks, int index)
    {
        byte* item = masks + index * (IntPtr.Size + 8);
        return (*(ushort*)(item + IntPtr.Size), (ulong)*(nuint*)item);
    }
}
