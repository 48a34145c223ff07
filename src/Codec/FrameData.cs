/*
 * A decoded BGRA frame with 4 bytes per pixel and no row padding, whose Pixels come from
 * FrameBufferPool; Release returns them for reuse.
 */
namespace PoomsaeIVR.Codec;

public sealed class FrameData
{
    public required byte[] Pixels { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public int Stride => Width * 4;
    public long TimeMs { get; set; }
    public long Seq { get; set; }

    public void Release() => FrameBufferPool.Return(Pixels);
}
