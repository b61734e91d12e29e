using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Farol;

/// <summary>
/// Windows' own performance counters, read through the PDH API.
/// </summary>
internal sealed class Pdh : IDisposable
{
    /// <summary>
    /// _counter stays zero when opening the query or adding the counter fails, which is what Ok
    /// reports.
    /// </summary>
    private readonly nint _query, _counter;

    // English names on purpose: PdhAddCounter takes the localized ones.
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern int PdhOpenQuery(string source, nint userData, out nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern int PdhAddEnglishCounter(nint query, string path, nint userData, out nint counter);
    [DllImport("pdh.dll")] private static extern int PdhCollectQueryData(nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern int PdhGetFormattedCounterArray(nint counter, uint format, ref uint size, out uint count, nint buffer);
    [DllImport("pdh.dll")] private static extern int PdhCloseQuery(nint query);

    // PDH_FMT_DOUBLE, PDH_MORE_DATA, PDH_CSTATUS_NEW_DATA. PDH's own
    // header, not numbers to argue with.
    private const uint
        FormatDouble = 0x00000200,
        NewData = 1;             // PDH_CSTATUS_NEW_DATA
    private const int MoreData = unchecked((int)0x800007D2);   // PDH_MORE_DATA

    public Pdh(string englishPath)
    {
        // On failure _query stays zero, so Ok is false, Read returns an empty list and Dispose
        // closes nothing.
        if (PdhOpenQuery(null, nint.Zero, out _query) != 0) return;
        if (PdhAddEnglishCounter(_query, englishPath, nint.Zero, out _counter) != 0) _counter = nint.Zero;
        // Rate counters need two samples, so a Read right after construction already returns a
        // value instead of an invalid one.
        PdhCollectQueryData(_query);   // first sample, so the next read has a rate
    }

    public bool Ok => _counter != nint.Zero;

    /// <summary>
    /// PDH's one formatted reading of the counter, one (instance, value) pair per
    /// instance — _Total for a single counter, one per process for "Process(*)\…".
    /// Values the counter flags invalid are dropped rather than reported as zero.
    /// </summary>
    public List<(string Name, double Value)> Read()
    {
        var rows = new List<(string, double)>();
        if (!Ok || PdhCollectQueryData(_query) != 0) return rows;

        uint size = 0;
        // The first call passes no buffer to learn the size. Any result but PDH_MORE_DATA,
        // including an empty array, yields no rows.
        if (PdhGetFormattedCounterArray(_counter, FormatDouble, ref size, out var count, nint.Zero) != MoreData)
            return rows;

        // The size is in bytes and covers the item array plus the instance name strings that
        // follow it.
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArray(_counter, FormatDouble, ref size, out count, buffer) != 0) return rows;
            // The rows are read at the native stride. On 64-bit that is 8 + 4 + 4 padding + 8 = 24
            // bytes.
            var rowSize = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM>();
            for (var i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<PDH_FMT_COUNTERVALUE_ITEM>(buffer + i * rowSize);
                // Status 0 (valid) and 1 (new data) are kept. Every other status is dropped.
                if (item.CStatus <= NewData)
                    rows.Add((Marshal.PtrToStringUni(item.Name) ?? "", item.Value));
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return rows;
    }

    public void Dispose()
    {
        // Closing the query also releases the counter added to it.
        if (_query != nint.Zero) PdhCloseQuery(_query);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PDH_FMT_COUNTERVALUE_ITEM
    {
        public nint Name;
        public uint CStatus;
        public double Value;
    }
}
