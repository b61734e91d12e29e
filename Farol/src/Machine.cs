using System.IO;

namespace Farol;

// Touches process enumeration and performance counters. Call off the UI thread.
sealed class Machine
{
    public int? Cpu { get; private set; }
    public int Ram { get; private set; }
    public int? Gpu { get; private set; }
    public List<(string Root, int Busy)> Disks { get; private set; } = new();

    /// <summary>
    /// No disk instances gives null, not 0.
    /// </summary>
    public int? DiskMax => Disks.Count > 0 ? Disks.Max(d => d.Busy) : null;

    public List<(string Root, string Label, double UsedPct, long FreeBytes)> Volumes { get; private set; } = new();
    public List<(string Name, long Bytes)> TopApps { get; private set; } = new();

    readonly Pdh _disks = new(@"\PhysicalDisk(*)\% Idle Time");
    readonly Pdh _gpu = new(@"\GPU Engine(*)\Utilization Percentage");

    // CPU from the system times since the last call, memory load, per-disk activity and GPU use.
    // full also refreshes the fixed volumes and the top memory users.
    public void Sample(bool full = false)
    {
        // Between full samples, Volumes and TopApps keep their previous lists.
        if (full) { Volumes = ReadVolumes(); TopApps = Apps.TopMemory(5); }

        Native.GetSystemTimes(out var idle, out var k, out var u);
        var sys = k + u;                                             // kernel already includes idle
        var (lastIdle, lastSys) = _cpuLast;
        _cpuLast = (idle, sys);
        // The first call only seeds _cpuLast, and equal totals would divide by zero. Either way
        // Cpu keeps its last value, which is null until two samples exist.
        if (lastSys != 0 && sys != lastSys)
            Cpu = (int)Math.Round(100 * (1 - (double)(idle - lastIdle) / (sys - lastSys)));
        Ram = Native.Memory().UsedPct;

        Disks = _disks.Read()
            .Where(d => d.Name != "_Total")
            .Select(d => (d.Name, (int)Math.Round(Math.Clamp(100 - d.Value, 0, 100))))
            .OrderBy(d => d.Name).ToList();

        // Engines are summed per engine type and the busiest type counts, capped at 100.
        // No engine at all is no reading, not zero.
        if (_gpu.Ok)
        {
            var perType = _gpu.Read()
                .GroupBy(e => e.Name[(e.Name.LastIndexOf("engtype_", StringComparison.Ordinal) + 8)..])
                .Select(g => g.Sum(e => e.Value))
                .ToList();
            // Example: 3D engines at 40 and 70 and a copy engine at 10 give sums of 110 and 10,
            // reported as 100.
            Gpu = perType.Count > 0 ? (int)Math.Round(Math.Min(100, perType.Max())) : null;
        }
    }

    // Fixed, ready drives: root, label, used percentage and free bytes.
    static List<(string, string, double, long)> ReadVolumes() => DriveInfo.GetDrives()
        .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
        .Select(d => (d.Name.TrimEnd(Path.DirectorySeparatorChar), d.VolumeLabel,
            100.0 * (d.TotalSize - d.TotalFreeSpace) / d.TotalSize, d.TotalFreeSpace))
        .ToList();

    // previous (idle, total) system times
    (ulong Idle, ulong Sys) _cpuLast;
}
