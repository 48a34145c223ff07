/*
 * Feeds Annex-B H.264 access units to an FFmpeg decoder and keeps a reference to the newest
 * decoded frame in _retained. Frames are converted to BGRA in three steps: the luma plane is
 * copied into _lumaBase, passed through a brightness lookup table, then handed to swscale with the
 * original chroma planes. Because _retained persists, Reconvert can redraw after SetBrightness,
 * and CaptureRaw can deep-copy the frame for a later ConvertRaw. The swscale context is cached and
 * rebuilt whenever size or pixel format changes. Output buffers are rented from FrameBufferPool,
 * and native objects are released in Dispose.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace PoomsaeIVR.Codec;

/// <summary>
/// 把 Annex-B H.264 解成 BGRA 帧。保留最近一帧原始解码结果，便于调亮度后在不请求新帧的情况下重绘。
/// </summary>
public sealed unsafe class VideoDecoder : IDisposable
{
    private static readonly object InitLock = new();
    /// <summary>
    /// Guarded by InitLock so the native library path is set once per process, before the first
    /// decoder is built.
    /// </summary>
    private static bool _initialized;

    private AVCodecContext* _context;
    private AVFrame* _frame;
    private AVFrame* _retained;
    private AVPacket* _packet;
    private SwsContext* _scaler;
    private int _scalerWidth;
    private int _scalerHeight;
    private AVPixelFormat _scalerFormat = (AVPixelFormat)(-1);   // 见 ConvertPlanes：格式变了必须重建 scaler
    /// <summary>
    /// Scratch copy of the luma plane that the brightness table rewrites, so the decoder's own
    /// frame is never modified.
    /// </summary>
    private byte[]? _lumaBase;
    private readonly byte[] _lut = new byte[256];
    /// <summary>
    /// -1 lies outside the clamped range, so the first SetBrightness call always builds the table.
    /// </summary>
    private float _appliedBrightness = -1;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public float Brightness { get; private set; } = 1f;
    public bool HasFrame => _retained is not null && _retained->buf[0] is not null;

    public static void Initialize()
    {
        lock (InitLock)
        {
            if (_initialized)
            {
                return;
            }

            ffmpeg.RootPath = Path.Combine(AppContext.BaseDirectory, "native");
            _initialized = true;
        }
    }

    public VideoDecoder()
    {
        Initialize();
        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
        if (codec is null)
        {
            throw new InvalidOperationException("未找到 H.264 解码器");
        }

        _context = ffmpeg.avcodec_alloc_context3(codec);
        if (_context is null)
        {
            throw new InvalidOperationException("解码器初始化失败");
        }

        // 线程数由解码器按机器自动选取，帧级与切片级多线程同时开启。
        _context->thread_count = 0;   // 0 = AUTO
        _context->thread_type = ffmpeg.FF_THREAD_FRAME | ffmpeg.FF_THREAD_SLICE;
        // Asks the decoder to hand out frames without extra buffering delay.
        _context->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;

        if (ffmpeg.avcodec_open2(_context, codec, null) < 0)
        {
            throw new InvalidOperationException("解码器打开失败");
        }

        _frame = ffmpeg.av_frame_alloc();
        _retained = ffmpeg.av_frame_alloc();
        _packet = ffmpeg.av_packet_alloc();
        // Fills the lookup table with the identity mapping for brightness 1.
        SetBrightness(1, force: true);
    }

    /// <summary>送入一整个 access unit（含多个 NAL 切片）并解码，返回渲染帧。</summary>
    public FrameData? Decode(byte[] annexB, bool render = true)
    {
        FrameData? output = null;
        // Allocates a packet buffer of the access-unit size; if allocation fails, the unit is
        // dropped and null returned.
        if (ffmpeg.av_new_packet(_packet, annexB.Length) < 0)
        {
            return null;
        }

        try
        {
            Marshal.Copy(annexB, 0, (nint)_packet->data, annexB.Length);
            if (ffmpeg.avcodec_send_packet(_context, _packet) < 0)
            {
                return null;
            }
        }
        finally
        {
            // Unreffing in finally frees the packet data whether sending worked or not, leaving
            // _packet empty for the next call.
            ffmpeg.av_packet_unref(_packet);
        }

        // One packet can yield zero, one or several frames. The loop drains them until the decoder
        // asks for more input or reports EOF or an error; the last converted frame becomes the
        // result.
        while (true)
        {
            var status = ffmpeg.avcodec_receive_frame(_context, _frame);
            if (status == ffmpeg.AVERROR(ffmpeg.EAGAIN) || status == ffmpeg.AVERROR_EOF || status < 0)
            {
                break;
            }

            // The old reference is released first so _retained is empty before it takes the new
            // frame.
            if (_retained->buf[0] is not null)
            {
                ffmpeg.av_frame_unref(_retained);
            }

            ffmpeg.av_frame_ref(_retained, _frame);   // 保留原始解码结果，便于「再渲染」
            // With render false the frame is still decoded and retained; only the BGRA conversion
            // is skipped.
            if (render)
            {
                var decoded = Convert(_frame);
                if (decoded is not null)
                {
                    output = decoded;
                }
            }

            // Frees _frame for the next receive; _retained holds its own reference, so the pixel
            // data survives.
            ffmpeg.av_frame_unref(_frame);
        }

        return output;
    }

    /// <summary>用当前亮度重新渲染上一帧；没有帧时返回 null。</summary>
    public FrameData? Reconvert()
    {
        if (_retained->buf[0] is null)
        {
            return null;
        }

        return Convert(_retained);
    }

    /// <summary>克隆当前解码器保留的最近一帧为原始格式像素数据（deep copy）。</summary>
    public RawFrame? CaptureRaw()
    {
        if (_retained->buf[0] is null)
        {
            return null;
        }

        var format = (AVPixelFormat)_retained->format;
        switch (format)
        {
            // Only planar 4:2:0 layouts are copied; any other decoded format yields null.
            case AVPixelFormat.AV_PIX_FMT_YUV420P or AVPixelFormat.AV_PIX_FMT_YUVJ420P:
                {
                    var w = _retained->width;
                    var h = _retained->height;
                    if (w <= 1 || h <= 1)
                    {
                        return null;
                    }
                    var y = CopyPlane(_retained->data[0], _retained->linesize[0], w, h);
                    // Chroma planes use integer halves, so 1280×720 copies 640×360 for U and V.
                    var u = CopyPlane(_retained->data[1], _retained->linesize[1], w / 2, h / 2);
                    var v = CopyPlane(_retained->data[2], _retained->linesize[2], w / 2, h / 2);
                    return new RawFrame { Y = y, U = u, V = v, Width = w, Height = h, Format = format };
                }
            default:
                return null;
        }
    }

    /// <summary>把一帧原始格式像素数据转换成渲染用的 BGRA 输出。</summary>
    public FrameData? ConvertRaw(RawFrame raw)
    {
        // The managed planes are pinned only for the conversion call; their strides follow
        // RawFrame's packed layout.
        var sources = new byte*[4];
        var strides = new[] { raw.YStride, raw.UStride, raw.VStride, 0 };
        fixed (byte* yp = raw.Y)
        fixed (byte* up = raw.U)
        fixed (byte* vp = raw.V)
        {
            sources[0] = yp;
            sources[1] = up;
            sources[2] = vp;
            return ConvertPlanes(sources, strides, raw.Width, raw.Height, raw.Format);
        }
    }

    private static byte[] CopyPlane(byte* source, int stride, int width, int height)
    {
        // Rows are copied in one block when there is no padding. Otherwise each row is copied
        // separately: with width 1280 and stride 1344, row y is read at y*1344 and written at
        // y*1280.
        var buffer = new byte[width * height];
        if (stride == width)
        {
            Marshal.Copy((nint)source, buffer, 0, buffer.Length);
            return buffer;
        }

        for (var y = 0; y < height; y++)
        {
            Marshal.Copy((nint)source + (nint)y * stride, buffer, y * width, width);
        }
        return buffer;
    }

    /// <summary>设置亮度（0.4..1.8 线性），作用于亮度通道。</summary>
    public void SetBrightness(float value, bool force = false)
    {
        // Out-of-range values are clamped, for example 2.5 becomes 1.8. The table is rebuilt only
        // if the value moved by at least 0.001 or force is set.
        Brightness = Math.Clamp(value, 0.4f, 1.8f);
        if (!force && Math.Abs(_appliedBrightness - Brightness) < 0.001f)
        {
            return;
        }

        _appliedBrightness = Brightness;
        for (var i = 0; i < 256; i++)
        {
            // With brightness 1.5, entry 100 becomes 150 and entry 200 gives 300, which is clamped
            // to 255.
            _lut[i] = (byte)Math.Clamp((int)Math.Round(i * Brightness), 0, 255);
        }
    }

    private FrameData? Convert(AVFrame* frame)
    {
        // Rejects frames without a luma plane or with non-positive size before passing the native
        // planes on.
        if (frame->data[0] is null || frame->width <= 0 || frame->height <= 0)
        {
            return null;
        }

        var sources = new byte*[4];
        sources[0] = frame->data[0];
        sources[1] = frame->data[1];
        sources[2] = frame->data[2];
        var strides = new[] { frame->linesize[0], frame->linesize[1], frame->linesize[2], 0 };
        return ConvertPlanes(sources, strides, frame->width, frame->height, (AVPixelFormat)frame->format);
    }

    private FrameData? ConvertPlanes(byte*[] sources, int[] strides, int width, int height, AVPixelFormat format)
    {
        if (sources[0] is null || width <= 0 || height <= 0)
        {
            return null;
        }

        // 源尺寸或色彩格式变化都必须重建 scaler。
        if (_scaler is null || width != _scalerWidth || height != _scalerHeight || format != _scalerFormat)
        {
            if (_scaler is not null)
            {
                // The previous context is freed before being replaced so a size or format change
                // doesn't leak it.
                ffmpeg.sws_freeContext(_scaler);
            }

            // Input and output sizes are equal, so only the colour conversion to BGRA happens;
            // point sampling keeps it cheap.
            _scaler = ffmpeg.sws_getContext(
                width,
                height,
                format,
                width,
                height,
                AVPixelFormat.AV_PIX_FMT_BGRA,
                ffmpeg.SWS_POINT,
                null,
                null,
                null);
            _scalerWidth = width;
            _scalerHeight = height;
            _scalerFormat = format;
            // The public Width and Height change only when the scaler is rebuilt.
            Width = width;
            Height = height;
            _lumaBase = new byte[width * height];
        }

        // If sws_getContext fails, no frame is produced.
        if (_scaler is null)
        {
            return null;
        }

        var pixels = width * height;
        if (_lumaBase is null || _lumaBase.Length != pixels)
        {
            _lumaBase = new byte[width * height];
        }

        // Luma is copied even at brightness 1, because swscale below always reads Y from
        // _lumaBase.
        if (strides[0] == width)
        {
            Marshal.Copy((nint)sources[0], _lumaBase, 0, pixels);
        }
        else
        {
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy((nint)sources[0] + (nint)y * strides[0], _lumaBase, y * width, width);
            }
        }

        // The table is applied only when brightness differs from 1 by more than 0.001.
        if (Math.Abs(Brightness - 1f) > 0.001f)
        {
            var lut = _lut;
            for (var i = 0; i < pixels; i++)
            {
                _lumaBase[i] = lut[_lumaBase[i]];
            }
        }

        // A 1280×720 frame rents 3,686,400 bytes; FrameData.Release hands them back.
        var destination = FrameBufferPool.Rent(width * height * 4);
        var destinationStride = new[] { width * 4, 0, 0, 0 };
        var destinationPointers = new byte*[4];
        var sourcePointers = new byte*[4];
        // Y stride is width because _lumaBase is packed; the chroma strides come from the source
        // planes.
        var sourceStrides = new[] { width, strides[1], strides[2], 0 };

        fixed (byte* destinationPointer = destination)
        fixed (byte* yPointer = _lumaBase)
        {
            destinationPointers[0] = destinationPointer;
            sourcePointers[0] = yPointer;
            sourcePointers[1] = sources[1];
            sourcePointers[2] = sources[2];
            ffmpeg.sws_scale(_scaler, sourcePointers, sourceStrides, 0, height, destinationPointers, destinationStride);
        }

        // TimeMs and Seq are left at zero for the caller to fill in.
        return new FrameData
        {
            Pixels = destination,
            Width = width,
            Height = height
        };
    }

    public void Flush()
    {
        // Clears the decoder's buffered state and drops the retained frame, so HasFrame turns
        // false and Reconvert returns null until new frames decode.
        if (_context is not null)
        {
            ffmpeg.avcodec_flush_buffers(_context);
        }

        if (_retained is not null && _retained->buf[0] is not null)
        {
            ffmpeg.av_frame_unref(_retained);
        }
    }

    public void Dispose()
    {
        // Each native object is freed once and its field set to null, so a repeated Dispose does
        // nothing more.
        if (_scaler is not null)
        {
            ffmpeg.sws_freeContext(_scaler);
            _scaler = null;
        }

        if (_packet is not null)
        {
            var p = _packet;
            // The free functions take a pointer to the pointer, so a local copy is passed and the
            // field is cleared afterwards.
            ffmpeg.av_packet_free(&p);
            _packet = null;
        }

        if (_frame is not null)
        {
            var f = _frame;
            ffmpeg.av_frame_free(&f);
            _frame = null;
        }

        if (_retained is not null)
        {
            var r = _retained;
            ffmpeg.av_frame_free(&r);
            _retained = null;
        }

        if (_context is not null)
        {
            var c = _context;
            ffmpeg.avcodec_free_context(&c);
            _context = null;
        }
    }
}
