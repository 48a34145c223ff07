/*
 * A deep-copied planar 4:2:0 frame with tightly packed planes: 1280×720 gives 921,600 Y bytes plus
 * 230,400 each for U and V, 1,382,400 in total.
 */
using FFmpeg.AutoGen;

namespace PoomsaeIVR.Codec;

/// <summary>一帧原始格式像素数据（deep copy）。由调用方在不需要时释放引用即可。</summary>
public sealed class RawFrame
{
    public required byte[] Y { get; init; }
    public required byte[] U { get; init; }
    public required byte[] V { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required AVPixelFormat Format { get; init; }

    public int YStride => Width;
    public int UStride => Width / 2;
    public int VStride => Width / 2;

    /// <summary>估计总字节量，便于在内存护栏下做入栈评估。</summary>
    public long Bytes => (long)Y.Length + U.Length + V.Length;
}
