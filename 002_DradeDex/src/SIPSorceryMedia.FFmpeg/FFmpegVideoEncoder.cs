/*
 * Turns raw frames of any pixel format into H.264, VP8 or VP9 payloads through FFmpeg. The native
 * libraries are loaded on the first Encode, once per process, and that call also opens a codec
 * context. Under the instance lock, Encode reopens the context whenever the codec, the size or the
 * negotiated format changes, or when a new bitrate cannot be applied in place, and each reopen
 * forces a key frame. Each frame is converted with swscale into a software frame, uploaded to a
 * hardware surface when a GPU encoder opened, sent to the codec, and every ready packet is drained
 * into the caller's span. The bitrate target set by AdjustStream is kept across reopens and
 * applied after the format's own defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;
using RTC;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.FFmpeg;

/// <summary>
/// Encodes raw frames with FFmpeg: H.264 on the hardware encoder first (GPUEncoders), else libx264;
/// VP8/VP9 with libvpx. Never throws to the caller: a failure, FFmpeg missing included, is logged
/// once and Encode returns 0.
/// </summary>
public unsafe class FFmpegVideoEncoder : IDisposable
{
    /// <summary>
    /// Load state shared by every instance: the first Load sets either _loaded or _loadError, and a
    /// failure is never retried, so each later Encode returns 0.
    /// </summary>
    private static readonly object _loadLock = new();
    private static bool _loaded;
    private static string _loadError;

    /// <summary>
    /// Shared by Encode, AdjustStream, the Format setter and Dispose; ForceKeyFrame does not take
    /// it, which is why _forceKeyFrame is volatile.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// OpenSoftware applies these last, so a key such as preset overrides the built-in value.
    /// </summary>
    private readonly Dictionary<string, string> _encoderOptions;
    private readonly bool _forceH264;
    /// <summary>
    /// Only used for H.264; null or empty skips the hardware attempt.
    /// </summary>
    private readonly string _gpuEncoder;
    private readonly RTCConnection.LogEventHandler _logger;

    private VideoFormat _format;
    /// <summary>
    /// Native objects owned by this instance and freed by Close; _sws outlives reopens and is freed
    /// only in Dispose.
    /// </summary>
    private AVCodecContext* _ctx;
    private AVFrame* _swFrame;
    private AVFrame* _hwFrame;
    private AVPacket* _packet;
    private SwsContext* _sws;
    /// <summary>
    /// The codec and size of the open context, which Encode compares with each call to decide on a
    /// reopen.
    /// </summary>
    private AVCodecID _codecId;
    private int _width;
    private int _height;
    /// <summary>
    /// Counts frames in the 1/Framerate time base and keeps counting across reopens.
    /// </summary>
    private long _pts;
    private bool _reopen;
    private bool _bitrateInPlace; // the open codec takes bitrate changes without a reopen
    /// <summary>
    /// 0 until AdjustStream is first called; once set, it is reapplied to every newly opened
    /// context.
    /// </summary>
    private double _targetBitrate;
    private volatile bool _forceKeyFrame;
    /// <summary>
    /// Never reset, so only the first failure of an instance reaches the logger.
    /// </summary>
    private bool _failureLogged;
    private bool _disposed;

    /// <summary>
    /// Nothing native is touched here; all FFmpeg work waits for the first Encode.
    /// </summary>
    public FFmpegVideoEncoder(int framerate, Dictionary<string, string> encoderOptions = null, bool forceH264 = false, string gpuEncoder = null, RTCConnection.LogEventHandler logger = null)
    {
        Framerate = framerate;
        _encoderOptions = encoderOptions;
        _forceH264 = forceH264;
        _gpuEncoder = gpuEncoder;
        _logger = logger;
    }

    public bool IsLocal { get; set; }

    public int Framerate { get; }

    /// <summary>The bitrate ceiling (bps) for the open size; 0 until the encoder opens.</summary>
    public int MaxBitrate { get; private set; }

    public FormatHelpers FormatHelper { get; private set; }

    /// <summary>The negotiated format; its fmtp gives the H.264 profile and level. The encoder reopens on change.</summary>
    public VideoFormat Format
    {
        get => _format;
        set
        {
            lock (_lock)
            {
                _format = value;
                // SetupH264Encoder reads the profile and level from this helper, and the reopen
                // flag makes the next Encode use them.
                FormatHelper = new FormatHelpers(value.Parameters);
                _reopen = true;
            }
        }
    }

    public List<VideoFormat> GetSupportedVideoFormats()
    {
        var h264 = new VideoFormat(VideoCodecsEnum.H264, 102, 90000, "packetization-mode=1;profile-level-id=42e01f");
        // With forceH264 only H.264 is offered; otherwise VP8 comes first in the list.
        return _forceH264 ? [h264] : [new VideoFormat(VideoCodecsEnum.VP8, 96), h264];
    }

    public void ForceKeyFrame()
    {
        // Encode reads and clears this flag with Interlocked.Exchange, so a request that races an
        // Encode call is honoured on that frame or the next one.
        _forceKeyFrame = true;
        _logger?.Invoke("debug", "Key frame requested.");
    }

    /// <summary>
    /// Applies the bitrate controller's target (bps), kept within [60 kbps, MaxBitrate].
    /// </summary>
    public void AdjustStream(double bitrate)
    {
        lock (_lock)
        {
            // Before the encoder opens, MaxBitrate is 0 and only the floor applies. Example with
            // MaxBitrate 2,000,000: a request of 3,000,000 gives 2,000,000, and a request of
            // 40,000 gives 60,000.
            _targetBitrate = Math.Max(60_000, MaxBitrate > 0 ? Math.Min(bitrate, MaxBitrate) : bitrate);
            // With no context yet, the stored target is applied when Open runs.
            if (_ctx == null)
                return;
            // A reopen also forces a key frame on the next Encode.
            if (_bitrateInPlace)
                ApplyBitrate(_ctx, (long)_targetBitrate);
            else
                _reopen = true;
        }
    }

    /// <summary>
    /// Sets the H.264 profile and level from the negotiated format and the bitrate; returns the bitrate.
    /// software: libx264's own options; lowLatency: no B-frames, no lookahead.
    /// </summary>
    public int SetupH264Encoder(AVCodecContext* ctx, bool software, bool lowLatency)
    {
        // Without a negotiated format, the helper is built from no parameters.
        FormatHelpers helper = FormatHelper ?? new FormatHelpers(null);
        // Any profile name that is not matched, unknown ones included, becomes constrained
        // baseline.
        ctx->profile = helper.H264Profile switch
        {
            "main" => ffmpeg.AV_PROFILE_H264_MAIN,
            "extended" => ffmpeg.AV_PROFILE_H264_EXTENDED,
            "high" => ffmpeg.AV_PROFILE_H264_HIGH,
            _ => ffmpeg.AV_PROFILE_H264_CONSTRAINED_BASELINE,
        };
        // A level of "3.1" becomes 31. A non-numeric level throws, and inside Encode that is
        // logged and gives 0.
        ctx->level = (int)Math.Round(double.Parse(helper.H264Level, CultureInfo.InvariantCulture) * 10);
        // The helper's defaults come first; the controller's target replaces them only when one
        // has been set.
        helper.SetBitrateParameters(ctx, 0.1, 1.0, IsLocal);
        if (_targetBitrate > 0)
            ApplyBitrate(ctx, (long)_targetBitrate);
        if (software)
        {
            ffmpeg.av_opt_set(ctx->priv_data, "preset", "veryfast", 0);
            ffmpeg.av_opt_set(ctx->priv_data, "forced-idr", "1", 0);
        }
        // Removes B-frames and their reordering delay; zerolatency applies only to libx264.
        if (lowLatency)
        {
            ctx->max_b_frames = 0;
            ctx->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
            if (software)
                ffmpeg.av_opt_set(ctx->priv_data, "tune", "zerolatency", 0);
        }
        return (int)ctx->bit_rate;
    }

    /// <summary>
    /// Encodes one frame (any pixel format, with its stride) into dest. Returns the length of the
    /// Annex-B or VP8/VP9 payload, or 0 when there is no output, the output does not fit or encoding failed.
    /// </summary>
    public int Encode(AVCodecID codecId, byte* frame, int width, int height, int stride, bool keyFrame, bool exactColor, AVPixelFormat srcFmt, Span<byte> dest)
    {
        lock (_lock)
        {
            try
            {
                if (_disposed)
                    return 0;
                if (!Load())
                {
                    LogFailure(_loadError);
                    return 0;
                }
                // The first call opens the codec, and any change of codec, size, format or
                // non-in-place bitrate reopens it.
                if (_ctx == null || _reopen || codecId != _codecId || width != _width || height != _height)
                {
                    // Close runs first to free the old context. If Open fails partway, Close runs
                    // again to free what it allocated, and the exception reaches the outer catch.
                    // Because _ctx is then null, the next call retries the open.
                    Close();
                    try
                    {
                        Open(codecId, width, height);
                    }
                    catch
                    {
                        Close();
                        throw;
                    }
                    // A fresh context needs a key frame so that the receiver can decode from it.
                    keyFrame = true;
                }

                // Convert from the caller's format and stride; planes after the first scale with the stride.
                int flags = exactColor ? ffmpeg.SWS_BICUBIC | ffmpeg.SWS_ACCURATE_RND | ffmpeg.SWS_FULL_CHR_H_INT : ffmpeg.SWS_FAST_BILINEAR;
                // Only the pixel format changes, since source and destination sizes are equal. The
                // target is NV12 on the hardware path and the context's format (YUV420P for
                // software) otherwise. The cached context is reused while the parameters match.
                _sws = ffmpeg.sws_getCachedContext(_sws, width, height, srcFmt, width, height, (AVPixelFormat)_swFrame->format, flags, null, null, null);
                if (_sws == null)
                    throw new ApplicationException($"No conversion from {srcFmt}.");
                var linesizes = new int_array4();
                ffmpeg.av_image_fill_linesizes(ref linesizes, srcFmt, width);
                var srcStride = new int_array4();
                // Each plane's stride is scaled by the caller's stride over the tight first-plane
                // stride. For YUV420P at width 320, the tight strides {320,160,160} with a stride
                // of 384 become {384,192,192}.
                for (uint i = 0; i < 4; i++)
                    srcStride[i] = (int)((long)linesizes[i] * stride / linesizes[0]);
                var srcData = new byte_ptrArray4();
                // Plane pointers are derived from height and stride, so for planar input the
                // planes must follow one another in the caller's buffer.
                ffmpeg.av_image_fill_pointers(ref srcData, srcFmt, height, frame, srcStride);
                // On the software path the encoder may still reference the last frame; this gives
                // sws_scale a buffer it can overwrite without touching that frame.
                ffmpeg.av_frame_make_writable(_swFrame);
                ffmpeg.sws_scale(_sws, srcData, srcStride, 0, height, _swFrame->data, _swFrame->linesize);

                AVFrame* input = _swFrame;
                if (_hwFrame != null)
                {
                    // The encoder may still hold the last surface: take a fresh one from the pool then.
                    if (ffmpeg.av_buffer_get_ref_count(_hwFrame->buf[0]) > 1)
                    {
                        ffmpeg.av_frame_unref(_hwFrame);
                        Check(ffmpeg.av_hwframe_get_buffer(_ctx->hw_frames_ctx, _hwFrame, 0), "av_hwframe_get_buffer");
                    }
                    Check(ffmpeg.av_hwframe_transfer_data(_hwFrame, _swFrame, 0), "av_hwframe_transfer_data");
                    input = _hwFrame;
                }
                input->pts = _pts++;
                // The non-short-circuit | always runs the Exchange, so a pending request is
                // cleared even when keyFrame is already true.
                input->pict_type = Interlocked.Exchange(ref _forceKeyFrame, false) | keyFrame ? AVPictureType.AV_PICTURE_TYPE_I : AVPictureType.AV_PICTURE_TYPE_NONE;
                Check(ffmpeg.avcodec_send_frame(_ctx, input), "avcodec_send_frame");

                int length = 0;
                int ret;
                // Drains every packet that is ready. Packets that would overflow dest are not
                // copied, but their sizes are still counted. Example with a 100,000-byte dest:
                // packets of 60,000 and 50,000 bytes total 110,000, so the call returns 0.
                while ((ret = ffmpeg.avcodec_receive_packet(_ctx, _packet)) == 0)
                {
                    bool fits = length + _packet->size <= dest.Length;
                    if (fits)
                        new ReadOnlySpan<byte>(_packet->data, _packet->size).CopyTo(dest.Slice(length));
                    length += _packet->size;
                    ffmpeg.av_packet_unref(_packet);
                }
                // EAGAIN only means the encoder wants more input; any other code throws.
                if (ret != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                    Check(ret, "avcodec_receive_packet");
                return length <= dest.Length ? length : 0;
            }
            catch (Exception ex)
            {
                // Every failure ends here, and only the first one per instance is logged.
                LogFailure(ex.Message);
                return 0;
            }
        }
    }

    /// <summary>
    /// Loads FFmpeg once per process through FFmpeg.AutoGen's dynamically loaded bindings.
    /// </summary>
    private static bool Load()
    {
        // The lock makes concurrent first calls initialise the libraries once.
        lock (_loadLock)
        {
            if (!_loaded && _loadError == null)
            {
                // On other systems than Windows, if libavutil of the expected major version is not
                // in RootPath, the path is cleared so that the system's libraries are searched.
                try
                {
                    // FFmpeg ships beside the program; where it does not, the system's libraries are searched.
                    if (!OperatingSystem.IsWindows() && !File.Exists(Path.Combine(ffmpeg.RootPath, $"libavutil.so.{ffmpeg.LibraryVersionMap["avutil"]}")))
                        ffmpeg.RootPath = "";
                    DynamicallyLoadedBindings.ThrowErrorIfFunctionNotFound = true;
                    DynamicallyLoadedBindings.Initialize();
                    // Limits FFmpeg's own log output to errors.
                    ffmpeg.av_log_set_level(ffmpeg.AV_LOG_ERROR);
                    _loaded = true;
                }
                catch (Exception ex)
                {
                    _loadError = "FFmpeg could not be loaded: " + ex.Message;
                }
            }
            return _loaded;
        }
    }

    private void Open(AVCodecID codecId, int width, int height)
    {
        _codecId = codecId;
        _width = width;
        _height = height;
        _reopen = false;
        // Computed from the pixel count as a long so that the product cannot overflow;
        // AdjustStream clamps against it from then on.
        MaxBitrate = (int)FormatHelpers.GetBitrateRange((long)width * height, IsLocal).maxBitrate;

        AVFrame* hwFrame = null;
        // _ctx is null here because Close has run; a hardware init that gives null falls through
        // to the software encoder.
        if (codecId == AVCodecID.AV_CODEC_ID_H264 && !string.IsNullOrEmpty(_gpuEncoder))
            _ctx = GPUEncoders.Init(this, _gpuEncoder, width, height, Framerate, out hwFrame, out _);
        _hwFrame = hwFrame;
        if (_ctx == null)
            _ctx = OpenSoftware(codecId, width, height);
        string name = Marshal.PtrToStringAnsi((nint)_ctx->codec->name);
        // Only libx264 takes bitrate changes in place; any other encoder, hardware ones included,
        // is reopened.
        _bitrateInPlace = name == "libx264";

        _swFrame = ffmpeg.av_frame_alloc();
        // On the hardware path this is an NV12 staging frame, which Encode copies into a surface.
        _swFrame->format = (int)(_hwFrame != null ? AVPixelFormat.AV_PIX_FMT_NV12 : _ctx->pix_fmt);
        _swFrame->width = width;
        _swFrame->height = height;
        Check(ffmpeg.av_frame_get_buffer(_swFrame, 32), "av_frame_get_buffer");
        _packet = ffmpeg.av_packet_alloc();
        _logger?.Invoke("info", $"Video encoder {name} opened: {width}x{height} at {_ctx->bit_rate} bps.");
    }

    private AVCodecContext* OpenSoftware(AVCodecID codecId, int width, int height)
    {
        string name = codecId switch
        {
            AVCodecID.AV_CODEC_ID_H264 => "libx264",
            AVCodecID.AV_CODEC_ID_VP8 => "libvpx",
            AVCodecID.AV_CODEC_ID_VP9 => "libvpx-vp9",
            _ => throw new ApplicationException($"No encoder for {codecId}."),
        };
        AVCodec* codec = ffmpeg.avcodec_find_encoder_by_name(name);
        if (codec == null)
            throw new ApplicationException($"FFmpeg has no {name}.");

        AVCodecContext* ctx = ffmpeg.avcodec_alloc_context3(codec);
        ctx->width = width;
        ctx->height = height;
        // The time base matches the frame-counting pts. The GOP is five seconds, for example 150
        // frames at 30 fps.
        ctx->time_base = new AVRational { num = 1, den = Framerate };
        ctx->framerate = new AVRational { num = Framerate, den = 1 };
        ctx->gop_size = Framerate * 5;
        ctx->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
        if (codecId == AVCodecID.AV_CODEC_ID_H264)
        {
            SetupH264Encoder(ctx, true, true);
        }
        else
        {
            (FormatHelper ?? new FormatHelpers(null)).SetBitrateParameters(ctx, 0.1, 1.0, IsLocal);
            // Only VP8 and VP9 reach this branch. realtime, cpu-used 8 and lag-in-frames 0 keep
            // libvpx from buffering frames ahead.
            if (_targetBitrate > 0)
                ApplyBitrate(ctx, (long)_targetBitrate);
            ffmpeg.av_opt_set(ctx->priv_data, "deadline", "realtime", 0);
            ffmpeg.av_opt_set_int(ctx->priv_data, "cpu-used", 8, 0);
            ffmpeg.av_opt_set_int(ctx->priv_data, "lag-in-frames", 0, 0);
        }
        foreach (var option in _encoderOptions ?? new())
            ffmpeg.av_opt_set(ctx->priv_data, option.Key, option.Value, 0);

        // The context is freed before the throw, so a failed open does not leak it.
        if (ffmpeg.avcodec_open2(ctx, codec, null) < 0)
        {
            ffmpeg.avcodec_free_context(&ctx);
            throw new ApplicationException($"{name} could not be opened.");
        }
        return ctx;
    }

    /// <summary>Same proportions as FormatHelpers.SetBitrateParameters.</summary>
    private static void ApplyBitrate(AVCodecContext* ctx, long bitrate)
    {
        // 1,000,000 bps gives a minimum rate of 750,000, a maximum of 1,200,000 and a 200,000-bit
        // buffer, which is a fifth of a second.
        ctx->bit_rate = bitrate;
        ctx->rc_min_rate = bitrate * 3 / 4;
        ctx->rc_max_rate = bitrate * 6 / 5;
        ctx->rc_buffer_size = (int)(bitrate / 5);
    }

    private static void Check(int ret, string call)
    {
        if (ret < 0)
            throw new ApplicationException($"{call} failed ({ret}).");
    }

    private void LogFailure(string message)
    {
        if (!_failureLogged)
        {
            _failureLogged = true;
            _logger?.Invoke("error", $"Video encoder: {message}");
        }
    }

    private void Close()
    {
        // FFmpeg's free functions take the address of a pointer, hence the locals; the fields are
        // cleared afterwards so that a second Close does nothing.
        AVCodecContext* ctx = _ctx;
        ffmpeg.avcodec_free_context(&ctx);
        AVFrame* swFrame = _swFrame;
        ffmpeg.av_frame_free(&swFrame);
        AVFrame* hwFrame = _hwFrame;
        ffmpeg.av_frame_free(&hwFrame);
        AVPacket* packet = _packet;
        ffmpeg.av_packet_free(&packet);
        _ctx = null;
        _swFrame = null;
        _hwFrame = null;
        _packet = null;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            _disposed = true;
            // If FFmpeg never loaded, nothing native was allocated and its functions cannot be
            // called.
            if (_loaded)
            {
                Close();
                ffmpeg.sws_freeContext(_sws);
                _sws = null;
            }
        }
    }
}
