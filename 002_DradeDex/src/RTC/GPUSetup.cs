using System;
using System.Collections.Concurrent;
using System.Runtime;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using SIPSorceryMedia.FFmpeg;

namespace RTC;

/// <summary>
/// Reads the oneVPL runtime version through the MFXQueryVersion export of libvpl, so the frame pool
/// can be chosen before it is initialised.
/// </summary>
public static class QsvRuntime
{
    static readonly object _lock = new();
    static unsafe delegate* unmanaged[Cdecl]<nint, uint*, int> _mfxQueryVersion;
    static bool _resolved;

    /// <summary>
    /// Dynamic pools need API 2.9 or later: (2, 9) and (3, 0) qualify, (2, 8) and (1, 35) do not.
    /// </summary>
    public static bool SupportsDynamicPool((int Major, int Minor) ver)
        => ver.Major > 2 || (ver.Major == 2 && ver.Minor >= 9);

    // Resolve MFXQueryVersion once.
    static unsafe delegate* unmanaged[Cdecl]<nint, uint*, int> Resolve()
    {
        lock (_lock)
        {
            if (_resolved)
                return _mfxQueryVersion;

            // Set before loading, so a failed lookup is never retried and later calls get the
            // cached null at once.
            _resolved = true;
            string root = ffmpeg.RootPath;
            nint h = nint.Zero;
            // Prefer the libvpl shipped under the FFmpeg root, then the system one.
            if (!string.IsNullOrEmpty(root))
                NativeLibrary.TryLoad(System.IO.Path.Combine(root, "libvpl.dll"), out h);
            if (h == nint.Zero)
                NativeLibrary.TryLoad("libvpl.dll", out h);
            nint ep;
            if (h != nint.Zero && NativeLibrary.TryGetExport(h, "MFXQueryVersion", out ep))
                _mfxQueryVersion = (delegate* unmanaged[Cdecl]<nint, uint*, int>)ep;
            return _mfxQueryVersion;
        }
    }

    /// <summary>
    /// The oneVPL API version of a QSV device's session, or null when it cannot be read.
    /// </summary>
    public static unsafe (int Major, int Minor)? QueryVersion(AVBufferRef* qsvDevice)
    {
        var queryVersion = Resolve();
        // A null pointer means libvpl or its export was not found, and the caller then keeps the
        // fixed pool.
        if (queryVersion == null || qsvDevice == null)
            return null;
        // AVQSVDeviceContext, the device's hwctx, starts with its mfxSession.
        nint session = *(nint*)((AVHWDeviceContext*)qsvDevice->data)->hwctx;
        uint version;
        if (queryVersion(session, &version) != 0) // MFX_ERR_NONE
            return null;
        // mfxVersion: Minor in the low 16 bits, Major in the high 16.
        return ((int)(version >> 16), (int)(version & 0xFFFF));
    }
}

public static class GPUSetup
{
    // Set once dynamic frame pools proved unusable; only cleared on process restart.
    static volatile bool _dynamicPoolRejected;

    /// <summary>
    /// Affects only pools created after this call; a pool already initialised keeps its size.
    /// </summary>
    public static void RejectDynamicPool()
    {
        _dynamicPoolRejected = true;
    }

    /// <summary>
    /// Creates the hardware device and frame pool for ctx and returns one surface to upload into.
    /// A QSV runtime that supports it gets a dynamic pool (dynamicPool reports it) until one is rejected.
    /// Throws on failure.
    /// </summary>
    public static unsafe AVFrame* AttachHwFrames(AVCodecContext* ctx, string name, AVHWDeviceType hwType, AVPixelFormat hwPixFmt, AVBufferRef* device, out bool dynamicPool, AVDictionary* options)
    {
        dynamicPool = false;
        // The caller keeps its own reference to device; this one is dropped after the frame pool
        // takes its own.
        AVBufferRef* dev = device != null ? ffmpeg.av_buffer_ref(device) : null;
        if (dev == null && ffmpeg.av_hwdevice_ctx_create(&dev, hwType, null, options, 0) < 0)
            throw new ApplicationException($"{name}: cannot create the hardware device");
        AVBufferRef* frames = ffmpeg.av_hwframe_ctx_alloc(dev);
        ffmpeg.av_buffer_unref(&dev);
        if (frames == null)
            throw new ApplicationException($"{name}: cannot allocate the frame pool");
        try
        {
            var pool = (AVHWFramesContext*)frames->data;
            pool->format = hwPixFmt;
            pool->sw_format = AVPixelFormat.AV_PIX_FMT_NV12;
            pool->width = ctx->width;
            pool->height = ctx->height;
            // Only QSV is queried; every other device type gets version null and so a fixed pool.
            var version = hwType == AVHWDeviceType.AV_HWDEVICE_TYPE_QSV && !_dynamicPoolRejected ? QsvRuntime.QueryVersion(pool->device_ref) : null;
            dynamicPool = version.HasValue && QsvRuntime.SupportsDynamicPool(version.Value);
            // 0 leaves the pool to allocate surfaces as needed; otherwise 20 are allocated up
            // front.
            pool->initial_pool_size = dynamicPool ? 0 : 20;
            if (ffmpeg.av_hwframe_ctx_init(frames) < 0)
                throw new ApplicationException($"{name}: frame pool rejected");

            AVFrame* hwFrame = ffmpeg.av_frame_alloc();
            if (ffmpeg.av_hwframe_get_buffer(frames, hwFrame, 0) < 0)
            {
                ffmpeg.av_frame_free(&hwFrame);
                throw new ApplicationException($"{name}: cannot allocate a surface");
            }
            // ctx takes its own reference; the finally drops the local one, so a throw frees the
            // pool and success leaves ctx as its only holder.
            ctx->hw_frames_ctx = ffmpeg.av_buffer_ref(frames);
            ctx->pix_fmt = hwPixFmt;
            ctx->sw_pix_fmt = AVPixelFormat.AV_PIX_FMT_NV12;
            // The caller owns the returned frame and must free it.
            return hwFrame;
        }
        finally
        {
            ffmpeg.av_buffer_unref(&frames);
        }
    }
}
