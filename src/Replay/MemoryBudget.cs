namespace PoomsaeIVR.Replay;

/// <summary>
/// How much memory the frame caches may use. Read from the GC's view of the machine, so the figures come out on every
/// system.
/// </summary>
public static class MemoryBudget
{
    private const long Megabyte = 1024 * 1024;

    /// <summary>Physical memory of the machine (or the limit the process runs under).</summary>
    public static long PhysicalTotalBytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <summary>Physical memory free right now.</summary>
    public static long AvailableBytes
    {
        get
        {
            var info = GC.GetGCMemoryInfo();
            return Math.Max(0, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
        }
    }

    /// <summary>The automatic cache budget for both cameras: a quarter of physical memory, at most half of what is free,
    /// within 128..8192 MB (the range the manual setting allows).</summary>
    public static long AutoTotalBytes() =>
        Math.Clamp(Math.Min(PhysicalTotalBytes / 4, AvailableBytes / 2), 128 * Megabyte, 8192 * Megabyte);
}
