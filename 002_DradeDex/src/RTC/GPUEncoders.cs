using System;
using System.Linq;
using System.Text;
using FFmpeg.AutoGen;
using SIPSorceryMedia.FFmpeg;

namespace RTC;
/// <summary>
/// Builds and opens hardware H.264 encoder contexts by FFmpeg encoder name. It retries alternative
/// setups before returning null.
/// </summary>
unsafe static class GPUEncoders
{
    /// <summary>
    /// Set to the encoder's low_power mode on first successful VAAPI open:
    /// -1 = not yet probed, 0 = full entrypoint, 1 = low-power entrypoint,
    /// -2 = both entrypoints failed on the first probe.
    /// Sticky per process, so later streams skip the probing.
    /// </summary>
    static volatile int _vaapiLowPower = -1;

    /// <summary>
    /// Attempt (re)open to recover HWaccel encoder
    /// REF: ffmpeg.c open_output_file()
    /// </summary>
    public static AVCodecContext* Init(FFmpegVideoEncoder owner, string encoder, int width, int height, int fps, out AVFrame* hwFrame, out AVHWDeviceType hwType)
    {
        hwFrame = null;
        hwType = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;

        bool isVaapi = !string.IsNullOrEmpty(encoder) && encoder.Contains("vaapi");

        // -2 makes every later VAAPI request return null without touching the device.
        if (isVaapi && _vaapiLowPower == -2)
        {
            // Both entrypoints already failed to open: decline at once.
            return null;
        }

        // Only the caller that sees -1 may record -2. A failure after an earlier success therefore
        // never blocks VAAPI for the rest of the process.
        bool firstProbe = _vaapiLowPower == -1; // Only the probing caller records a failure.
        // True for both -1 and 1, so the first probe tries the low-power entrypoint first.
        bool lowPower = _vaapiLowPower != 0;
        AVCodecContext* context = TryBuildOpen(owner, encoder, width, height, fps, lowPower, out hwFrame, out hwType, out bool openFailed, out bool dynamicRejected);
        if (context != null)
        {
            if (isVaapi)
                _vaapiLowPower = lowPower ? 1 : 0;
            return context;
        }

        // The dynamic frame pool was rejected: rebuild with the static pool.
        if (openFailed && dynamicRejected)
        {
            GPUSetup.RejectDynamicPool();
            // This retry keeps the same low-power mode, and its success does not update
            // _vaapiLowPower.
            context = TryBuildOpen(owner, encoder, width, height, fps, lowPower, out hwFrame, out hwType, out openFailed, out _);
            if (context != null)
                return context;
        }

        // Some drivers expose only one VAAPI entrypoint; a failed open is
        // cheap, so probe the other before declining.
        if (isVaapi && openFailed)
        {
            // This openFailed replaces the earlier one. After a static-pool retry it reflects that
            // retry.
            context = TryBuildOpen(owner, encoder, width, height, fps, !lowPower, out hwFrame, out hwType, out openFailed, out _);
            if (context != null)
            {
                _vaapiLowPower = !lowPower ? 1 : 0;
                return context;
            }
            // -2 is recorded only when the other entrypoint also failed at open. An earlier
            // rejection, such as a missing codec, leaves the state unprobed.
            if (firstProbe && openFailed)
                _vaapiLowPower = -2;
        }
        return null;
    }

    /// <summary>
    /// Build one complete candidate: encoder options plus the hwframe setup, then open.
    /// openFailed reports a rejection by avcodec_open2, and dynamicRejected is what
    /// the hwframe setup reports about the dynamic frame pool.
    /// </summary>
    static AVCodecContext* TryBuildOpen(FFmpegVideoEncoder owner, string encoder, int width, int height, int fps, bool vaapiLowPower, out AVFrame* hwFrame, out AVHWDeviceType hwType, out bool openFailed, out bool dynamicRejected)
    {
        openFailed = false;
        dynamicRejected = false;
        hwFrame = null;
        hwType = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
        if (owner == null || string.IsNullOrWhiteSpace(encoder) || width <= 0 || height <= 0 || fps <= 0)
            return null;

        AVCodec* codec = ffmpeg.avcodec_find_encoder_by_name(encoder);
        if (codec == null)
            return null;

        AVCodecContext* ctx = ffmpeg.avcodec_alloc_context3(codec);
        if (ctx == null)
            return null;
        ctx->width = width;
        ctx->height = height;
        // Time base 1/fps with framerate fps/1 gives one tick per frame. At 30 fps the time base
        // is 1/30.
        ctx->time_base.num = 1;
        ctx->time_base.den = fps;
        ctx->framerate.den = 1;
        ctx->framerate.num = fps;
        ctx->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
        // At 30 fps the GOP is 150 frames, a keyframe every 5 s. Below 5 fps every frame is a
        // keyframe.
        if (fps < 5)
            ctx->gop_size = 1; // Keyframes only
        else
            ctx->gop_size = fps * 5; // 5-second keyframes

        // The returned bitRate sizes the rate-control buffers below.
        int bitRate = owner.SetupH264Encoder(ctx, false, true);

        // Mirror ffmpeg.c open_output_file()
        ffmpeg.av_opt_set_int(ctx, "qmin", 10, 0);
        ffmpeg.av_opt_set_int(ctx, "qmax", 48, 0);
        ctx->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
        ctx->max_b_frames = 0; // Critical: HWAccel only supports I/P frames (no B-frames)
        if (encoder.Contains("nvenc"))
        {
            // Constant bitrate settings
            ffmpeg.av_opt_set(ctx->priv_data, "rc", "cbr", 0);
            ffmpeg.av_opt_set(ctx->priv_data, "preset", "p4", 0);
            ffmpeg.av_opt_set(ctx->priv_data, "tune", "ull", 0);

            ffmpeg.av_opt_set_int(ctx->priv_data, "spatial-aq", 1, 0);

            // Latency optimizations
            ffmpeg.av_opt_set_int(ctx->priv_data, "zerolatency", 1, 0);
            ffmpeg.av_opt_set_int(ctx->priv_data, "cbr_padding", 1, 0);

            // Balanced buffer (1.5x bitrate)
            ctx->rc_buffer_size = bitRate + bitRate/2;
        }
        else if (encoder.Contains("qsv"))
        {
            ffmpeg.av_opt_set_int(ctx->priv_data, "async_depth", 1, 0);
            ffmpeg.av_opt_set(ctx->priv_data, "forced_idr", "1", 0);
            ffmpeg.av_opt_set_int(ctx->priv_data, "repeat_pps", 1, 0);
            ffmpeg.av_opt_set_int(ctx->priv_data, "bufsize", bitRate * 2, 0);
            // QSV gets 2x the bitrate and VAAPI 4x, against 1.5x for NVENC and AMF.
            ctx->rc_buffer_size = bitRate * 2;
        }
        else if (encoder.Contains("vaapi"))
        {
            ctx->rc_buffer_size = bitRate * 4;
            ffmpeg.av_opt_set_int(ctx->priv_data, "async_depth", 1, 0);
            if (vaapiLowPower) // Some hardware supports only one of the full and low-power entrypoints
                ffmpeg.av_opt_set_int(ctx->priv_data, "low_power", 1, 0);
        }
        else if (encoder.Contains("amf"))
        {
            // Constant bitrate settings
            ffmpeg.av_opt_set(ctx->priv_data, "rc", "cbr", 0);
            ffmpeg.av_opt_set(ctx->priv_data, "quality", "speed", 0);
            ffmpeg.av_opt_set(ctx->priv_data, "usage", "lowlatency", 0);

            ffmpeg.av_opt_set_int(ctx->priv_data, "log_to_dbg", 0, 0); // disable AMF's noisy debug spew

            // Balanced buffer (1.5x bitrate)
            ctx->rc_buffer_size = bitRate + bitRate / 2;

            // Force consistent bitrate delivery
            ffmpeg.av_opt_set_int(ctx->priv_data, "forced_idr", 1, 0);
            ffmpeg.av_opt_set_int(ctx->priv_data, "filler_data", 1, 0);
        }
        else if (encoder.Contains("videotoolbox"))
        {
            ffmpeg.av_opt_set_int(ctx->priv_data, "realtime", 1, 0);
        }

        try
        {
            // Matched by exact name, unlike the Contains checks above. Any other name, such as a
            // non-H.264 VAAPI encoder, gets no hardware frames.
            switch (encoder)
            {
                case "h264_qsv":
                    hwFrame = ConfigureEncoder(ctx, "QSV", out hwType, out dynamicRejected);
                    break;
                case "h264_rkmpp":
                    hwFrame = ConfigureEncoder(ctx, "RKMPP", out hwType, out dynamicRejected);
                    break;
                case "h264_vaapi":
                    hwFrame = ConfigureEncoder(ctx, "VAAPI", out hwType, out dynamicRejected);
                    break;
                case "h264_nvenc":
                case "h264_videotoolbox":
                case "h264_amf":
                default:
                    hwFrame = null; // software frame path or accelerator manages the pixel format itself
                    hwType = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
                    break;
            }
        }
        catch
        {
            // ConfigureEncoder throws for an unsupported name. Any exception frees the context
            // before declining.
            ffmpeg.avcodec_free_context(&ctx);
            return null;
        }

        // Last to do before open
        if (ffmpeg.avcodec_open2(ctx, codec, null) < 0)
        {
            openFailed = true;
            ffmpeg.avcodec_free_context(&ctx);
            if (hwFrame != null)
            {
                // av_frame_free takes the address of a local, so the out parameter is copied and
                // then cleared separately.
                var tmp = hwFrame;
                ffmpeg.av_frame_free(&tmp);
                hwFrame = null;
            }
            return null;
        }
        return ctx;
    }

    static AVFrame* ConfigureEncoder(AVCodecContext* ctx, string name, out AVHWDeviceType hwType, out bool dynamicPool)
    {
        dynamicPool = false;
        AVPixelFormat pixelFormat;
        switch (name)
        {
            case "QSV":
                pixelFormat = AVPixelFormat.AV_PIX_FMT_QSV;
                hwType = AVHWDeviceType.AV_HWDEVICE_TYPE_QSV;
                break;
            case "RKMPP":
                // Looked up by name at runtime. FFmpeg returns AV_HWDEVICE_TYPE_NONE when this
                // device type is unavailable.
                hwType = ffmpeg.av_hwdevice_find_type_by_name("rkmpp");
                pixelFormat = AVPixelFormat.AV_PIX_FMT_DRM_PRIME;
                break;
            case "VAAPI":
                pixelFormat = AVPixelFormat.AV_PIX_FMT_VAAPI;
                hwType = AVHWDeviceType.AV_HWDEVICE_TYPE_VAAPI;
                break;
            default:
                throw new ApplicationException("Unsupported Encoder: " + name);
        }

        // dynamicPool is whatever AttachHwFrames reports, and Init uses it to decide on the
        // static-pool retry.
        return GPUSetup.AttachHwFrames(ctx, name, hwType, pixelFormat, null, out dynamicPool, null);
    }
}
