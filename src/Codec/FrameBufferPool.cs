/*
 * Reuses pixel buffers keyed by exact byte length. Rent takes a pooled buffer of that length or
 * allocates one; Return keeps a buffer only while its length's bag holds fewer than eight.
 */
using System.Collections.Concurrent;

namespace PoomsaeIVR.Codec;

/// <summary>解码帧像素缓冲池。按大小复用缓冲区以压低 GC 压力，每种大小最多保留 8 个。</summary>
public static class FrameBufferPool
{
    private static readonly ConcurrentDictionary<int, ConcurrentBag<byte[]>> Pools = new();

    public static byte[] Rent(int size)
    {
        // A reused buffer keeps its old bytes, so callers must overwrite it completely.
        return Pools.GetOrAdd(size, static _ => new ConcurrentBag<byte[]>()).TryTake(out var buffer) ? buffer : new byte[size];
    }

    public static void Return(byte[] buffer)
    {
        if (buffer is null)
        {
            return;
        }

        var bag = Pools.GetOrAdd(buffer.Length, static _ => new ConcurrentBag<byte[]>());
        if (bag.Count < 8)
        {
            bag.Add(buffer);
        }
    }
}
