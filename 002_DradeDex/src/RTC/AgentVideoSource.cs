using FFmpeg.AutoGen;
using System;
using System.Buffers;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;

namespace RTC
{
    /// <summary>
    /// Encodes raw frames pushed by a capture loop and hands the encoded bytes to
    /// OnVideoSourceEncodedSample. It drops frames before encoding while the send path is backed
    /// up.
    /// </summary>
    public class AgentVideoSource : IDisposable
    {
        private bool _isPaused;
        private bool _isClosed;

        private FFmpegVideoEncoder _videoEncoder;
        private MediaFormatManager<VideoFormat> _formatManager;
        public int MaxH264Macroblocks;

        public event EventHandler<VideoEncoderStatistics> OnVideoEncoderStatistics;
        public event EncodedSampleDelegate OnVideoSourceEncodedSample;
        private EventHandler VideoStarted;

        private readonly Lock _disposeLock = new();
        private long _lastEncodeMs;
        private long _lastPausedEncodeMs;
        private long _lastStatsMs;
        private readonly Stopwatch _stopwatch = new();

        // In-flight encoded-frame send tracking: the capture path skips a
        // frame while a previous send has been in flight for too long.
        private Task _lastSendTask;
        private long _lastSendStartMs;
        private bool _pendingKeyFrame;   // recovery forced a skipped frame to become the keyframe
        private long _lastBacklogLogMs;
        private int _backlogSkipCount;

        /// <summary>
        /// Without an encoder, _formatManager stays null. PushFrame then never encodes, and the
        /// format methods need an encoder to be given.
        /// </summary>
        public AgentVideoSource(FFmpegVideoEncoder encoder = null)
        {
            if (encoder != null)
            {
                _videoEncoder = encoder;
                _formatManager = new MediaFormatManager<VideoFormat>(encoder.GetSupportedVideoFormats());
            }
            _stopwatch.Start();
        }

        public List<VideoFormat> GetVideoSourceFormats() => _formatManager.GetSourceFormats();

        public void SetVideoSourceFormat(VideoFormat videoFormat)
        {
            _videoEncoder.Format = videoFormat;
            if (videoFormat.FormatName == "H264")
            {
                // Only H264 updates this, so other formats keep the previous value.
                MaxH264Macroblocks = _videoEncoder.FormatHelper.MaxH264Macroblocks;
            }
            _formatManager.SetSelectedFormat(videoFormat);
        }

        public void ForceKeyFrame() => _videoEncoder?.ForceKeyFrame();

        public Task StartVideo() => Task.CompletedTask;

        public Task CloseVideo()
        {
            if (!_isClosed)
            {
                _isClosed = true;
                Dispose();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// 20 fps is used when there is no encoder.
        /// </summary>
        public int Framerate => _videoEncoder?.Framerate ?? 20;

        /// <summary>
        /// Agent diagnostics sink (video_backlog). Set by the owning agent;
        /// keeps this component logger-agnostic.
        /// </summary>
        public Action<string, string> Log { get; set; }

        /// <summary>
        /// Returns the current local media-send backlog in milliseconds. Used
        /// to drop frames BEFORE encoding when the downstream pipe is
        /// overloaded, so no encode is spent on a frame that would be
        /// discarded.
        /// </summary>
        public Func<double> GetSendBacklogMs { get; set; }

        /// <summary>
        /// Awaitable view of the in-flight encoded-frame send. Lets a capture
        /// loop pace at submission rate instead of a fixed sleep.
        /// </summary>
        public Task PendingSend => _lastSendTask;

        public unsafe uint PushFrame(IntPtr frame, Size resolution, int stride, bool exactColor, AVPixelFormat fmt, bool keyFrame)
        {
            // Monotonic elapsed time — never wall clock.
            long now = _stopwatch.ElapsedMilliseconds;

            // RTP timestamp increment at the 90 kHz video clock, from the time
            // elapsed since the last encoded frame.
            uint duration = _lastEncodeMs == 0
                ? (uint)(1000 / Math.Max(1, Framerate))
                : (uint)(now - _lastEncodeMs);
            // _lastEncodeMs moves only on a successful encode, so time spent on skipped frames is
            // folded into the next increment. The first frame at 20 fps gives 50 ms, which is 4500
            // ticks. A gap of 0 ms is raised to 1 ms (90 ticks) so the timestamp always advances.
            if (duration == 0) duration = 1;

            uint rtpDuration = duration * 90;

            // Null or rejected frames still return the increment but leave _lastEncodeMs
            // untouched.
            if (frame == IntPtr.Zero) return rtpDuration;

            // Reject obviously malformed raw frames before handing them to FFmpeg.
            if (resolution.Width < 16 || resolution.Height < 16 ||
                resolution.Width > 8192 || resolution.Height > 8192 ||
                stride <= 0)
                return rtpDuration;

            // Paused: still encode a frame every ~500 ms so the peer's decoder
            // stays warm.
            if (_isPaused)
            {
                // At most one frame per 500 ms, about 2 fps, while paused.
                if (now - _lastPausedEncodeMs < 500) return rtpDuration;
                _lastPausedEncodeMs = now;
            }

            // Submission-rate backpressure: if the previous frame's send task
            // has been in flight for too long OR the local send pipe is
            // backlogged, skip this frame BEFORE spending CPU on the encode.
            // A skipped frame is fine — RTP is lossy and the decoder resyncs
            // on the next one. No sleep here: callers pace on PendingSend.
            double backlogMs = GetSendBacklogMs?.Invoke() ?? 0;
            var pendingSend = _lastSendTask;
            // A send still pending counts as stuck only after 250 ms. A slower send that has just
            // started does not cause a skip.
            bool sendInFlight = pendingSend != null
                && !pendingSend.IsCompleted
                && (now - _lastSendStartMs) > 250;
            if (sendInFlight || backlogMs > 250)
            {
                // Preserve forced keyframes: the decoder's resync request must
                // not be lost just because this frame was dropped at a full
                // pipe. The NEXT encoded frame will carry the keyframe flag.
                if (keyFrame) _pendingKeyFrame = true;
                _backlogSkipCount++;
                // The warning is logged at most once per 5 s, and the count covers all skips since
                // the last warning.
                if ((now - _lastBacklogLogMs) >= 5000)
                {
                    _lastBacklogLogMs = now;
                    string why = sendInFlight
                        ? $"send in flight {now - _lastSendStartMs}ms"
                        : $"pacer queue {backlogMs:F0}ms";
                    Log?.Invoke("warn", $"Video send path backpressured ({why}) — skipped {_backlogSkipCount} frame(s) to stay live. Check the selected ICE candidate pair (TURN relay?) and uplink.");
                    _backlogSkipCount = 0;
                }
                return rtpDuration;
            }

            VideoStarted?.Invoke(this, EventArgs.Empty);

            if (!_isClosed && OnVideoSourceEncodedSample != null && _formatManager != null)
            {
                if (!_formatManager.SelectedFormat.IsEmpty())
                {
                    var avCodec = FFmpegConvert.GetAVCodecID(_formatManager.SelectedFormat.Codec);
                    if (avCodec.HasValue)
                    {
                        // Statistics are raised at most once per second.
                        if (now - _lastStatsMs >= 1000)
                        {
                            _lastStatsMs = now;
                            OnVideoEncoderStatistics?.Invoke(this, new VideoEncoderStatistics(
                                resolution.Width, resolution.Height, Framerate,
                                _formatManager.SelectedFormat.Codec,
                                _videoEncoder?.MaxBitrate ?? 0));
                        }

                        // The buffer is at least 1 MiB, or one byte per pixel. For example,
                        // 1920x1080 needs 2,073,600 bytes. Rent may return a larger array, and the
                        // whole array is offered to the encoder.
                        int bufSize = Math.Max(1024 * 1024, resolution.Width * resolution.Height);
                        byte[] data = ArrayPool<byte>.Shared.Rent(bufSize);
                        bool ownershipTransferred = false;

                        try
                        {
                            int encodedLength = 0;
                            var encoder = _videoEncoder;
                            if (encoder != null)
                            {
                                // A frame skipped by backpressure may have carried
                                // the resync keyframe request; fold it in so the
                                // decoder actually gets its IDR.
                                bool forceKey = keyFrame || _pendingKeyFrame;
                                // The pending request is consumed here, whether or not the encode
                                // produces bytes.
                                _pendingKeyFrame = false;
                                encodedLength = encoder.Encode(avCodec.Value, (byte*)frame, resolution.Width, resolution.Height, stride, forceKey, exactColor, fmt, new Span<byte>(data));
                            }

                            if (encodedLength > 0)
                            {
                                _lastEncodeMs = now;
                                var sendTask = OnVideoSourceEncodedSample?.Invoke(rtpDuration, new ReadOnlyMemory<byte>(data, 0, encodedLength));
                                _lastSendTask = sendTask;
                                // A null task from the handler counts as no send in flight.
                                _lastSendStartMs = now;
                                if (sendTask != null && !sendTask.IsCompleted)
                                {
                                    // data stays alive until the awaited send
                                    // settles — return it then. We never block.
                                    ownershipTransferred = true;
                                    // ContinueWith runs on success, fault or cancellation alike,
                                    // so the rented array is always returned once the send
                                    // settles.
                                    sendTask.ContinueWith(_ => ArrayPool<byte>.Shared.Return(data),
                                        TaskScheduler.Default);
                                }
                            }
                        }
                        finally
                        {
                            // A completed or null send returns the buffer at once, and so does an
                            // encode that produced nothing or threw.
                            if (!ownershipTransferred)
                            {
                                ArrayPool<byte>.Shared.Return(data);
                            }
                        }
                    }
                }

            }

            return rtpDuration;
        }

        public void Dispose()
        {
            // After this, _videoEncoder is null, so later PushFrame calls produce no encoded
            // bytes.
            if (_videoEncoder != null)
            {
                using (_disposeLock.EnterScope())
                {
                    _videoEncoder.Dispose();
                    _videoEncoder = null;
                }
            }
        }
    }
}
