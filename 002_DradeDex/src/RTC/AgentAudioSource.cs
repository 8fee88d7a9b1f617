using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using FFmpeg.AutoGen;
using SIPSorceryMedia.Abstractions;
using static FFmpeg.AutoGen.ffmpeg;

namespace RTC
{
    public class AgentAudioSource : IDisposable
    {
        public static readonly AudioSamplingRatesEnum DefaultAudioPlaybackRate = AudioSamplingRatesEnum.Rate8KHz;
        private static readonly double StopwatchTicksPerMs = Stopwatch.Frequency / 1000.0;

        // Gain applied to outbound audio while ducking is active (see DuckDownlink).
        private static readonly float TALK_DUCK_GAIN = 0.25f;

        /// <summary>
        /// 16384 bytes is 8192 16-bit samples, about one second at 8 kHz mono.
        /// </summary>
        private byte[] _receiveBuffer = new byte[16384];
        private readonly Lock _bufferLock = new Lock();
        private readonly Lock _disposeLock = new Lock();
        private readonly object _encoderLock = new object();

        private IAudioEncoder _audioEncoder;
        private readonly MediaFormatManager<AudioFormat> _audioFormatManager;
        private AudioFormat _currentSelectedAudioFormat;

        protected bool _isPaused;
        protected bool _isClosed;
        private uint rtpDurationPerOutputFrame;

        public event EncodedSampleDelegate OnAudioSourceEncodedSample;
        private SourceErrorDelegate OnAudioSourceError;

        private int _receiveBufferOffset = 0;
        private readonly Channel<(uint rtpDuration, Memory<short> sample)> _audioChannel;
        // Reused silence-send scratch buffers — allocated once on first use.
        // Safe because SendSilenceAsync only runs from ConsumeAudioChannel,
        // which is the sole caller, and the handler is awaited before the
        // buffers are used again.
        private short[] _silencePcm;
        private byte[] _silenceEncoded;
        private long _duckUntilTimestamp = 0;

        private CancellationTokenSource _cts;
        private Task _audioEmitter;

        public AgentAudioSource(IAudioEncoder audioEncoder)
        {
            _audioFormatManager = new MediaFormatManager<AudioFormat>(audioEncoder.SupportedFormats);
            _audioEncoder = audioEncoder;

            // 100 frames of 20 ms bound the queue at about 2 seconds of audio.
            _audioChannel = Channel.CreateBounded<(uint, Memory<short>)>(new BoundedChannelOptions(100)
            {
                FullMode = BoundedChannelFullMode.Wait // TryWrite fails while the channel is full
            });

            _cts = new CancellationTokenSource();
            // Do not start consumption here. It risks blocking the caller (Run)
            // if the channel is deeply backlogged (e.g. from sending while paused/timeout).
        }

        public List<AudioFormat> GetAudioSourceFormats() => _audioFormatManager.GetSourceFormats();

        public void SetAudioSourceFormat(AudioFormat audioFormat)
        {
            _audioFormatManager.SetSelectedFormat(audioFormat);
            _currentSelectedAudioFormat = audioFormat;
            // Example: an RTP clock of 8000 gives 160 ticks per frame, and 48000 gives 960.
            rtpDurationPerOutputFrame = (uint)(audioFormat.RtpClockRate * 20 / 1000.0); // 20ms per frame standard
        }

        public Task StartAudio()
        {
            if (_audioEmitter == null || _audioEmitter.IsCompleted)
            {
                // The token is never replaced, so once CloseAudio or Dispose has cancelled it, a
                // restarted emitter ends immediately.
                _audioEmitter = Task.Run(ConsumeAudioChannel, _cts.Token);
            }
            return Task.CompletedTask;
        }

        public Task CloseAudio()
        {
            // Once closed, PushFrame ignores all further input.
            if (!_isClosed)
            {
                _isClosed = true;
                _cts?.Cancel();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Attenuates subsequently encoded outbound audio until holdMs elapses
        /// (used while the agent speaks). Extends, never shortens, the ducking
        /// window.
        /// </summary>
        public void DuckDownlink(int holdMs)
        {
            long until = Stopwatch.GetTimestamp() + (long)(holdMs * StopwatchTicksPerMs);
            // Example: holdMs 300 adds 300 ms worth of Stopwatch ticks to the current timestamp.
            if (until > Interlocked.Read(ref _duckUntilTimestamp))
                Interlocked.Exchange(ref _duckUntilTimestamp, until);
        }

        public void PushFrame(ReadOnlySpan<byte> samples)
        {
            if (_isClosed) return;
            if (_currentSelectedAudioFormat.IsEmpty() || samples.IsEmpty) return;

            using (_bufferLock.EnterScope())
            {
                if (samples.Length > (_receiveBuffer.Length - _receiveBufferOffset))
                {
                    // Resetting the offset discards any buffered partial chunk; the new packet
                    // then starts at the front.
                    _receiveBufferOffset = 0;
                    if (samples.Length > _receiveBuffer.Length)
                    {
                        // Overloaded by the incoming packet! It will never fit.
                        // Drop the RTP packet so we don't crash the server with an exception.
                        return;
                    }
                }

                samples.CopyTo(new Span<byte>(_receiveBuffer, _receiveBufferOffset, samples.Length));
                _receiveBufferOffset += samples.Length;

                // Audio RTP chunks are 20ms of 16-bit PCM (at 8kHz, exactly 160 samples = 320 bytes)
                int outChunkSamples = 160;
                int outChunkBytes = outChunkSamples * 2;

                var localBuf = new ReadOnlySpan<byte>(_receiveBuffer, 0, _receiveBufferOffset);
                int consumed = 0;

                while (localBuf.Length - consumed >= outChunkBytes)
                {
                    var chunk = localBuf.Slice(consumed, outChunkBytes);
                    // Rent may hand back a longer array, so the Memory below is sliced to exactly
                    // 160 samples.
                    var pooledArray = ArrayPool<short>.Shared.Rent(outChunkSamples);
                    // Bytes are reinterpreted in the machine's native byte order, so the incoming
                    // PCM must already be in that order.
                    MemoryMarshal.Cast<byte, short>(chunk).CopyTo(pooledArray);

                    var tuple = (rtpDurationPerOutputFrame, new Memory<short>(pooledArray, 0, outChunkSamples));

                    // The channel is only written here and only read by the emitter and Dispose,
                    // so ownership of each pooled array passes with the tuple to whoever reads it.
                    if (!_audioChannel.Writer.TryWrite(tuple))
                    {
                        // Channel full: drop the oldest queued frame so the newest one
                        // gets in and old audio does not pile up as latency.
                        if (_audioChannel.Reader.TryRead(out var old))
                        {
                            // Only arrays that came from ArrayPool enter the channel, so returning
                            // the dropped frame's array keeps the pool balanced.
                            if (MemoryMarshal.TryGetArray((ReadOnlyMemory<short>)old.sample, out var oldSeg) && oldSeg.Array != null)
                            {
                                ArrayPool<short>.Shared.Return(oldSeg.Array);
                            }
                        }

                        if (!_audioChannel.Writer.TryWrite(tuple))
                        {
                            // The retry can still fail if the emitter emptied and refilled nothing
                            // meanwhile; the rented array must then go back here or it leaks from
                            // the pool.
                            ArrayPool<short>.Shared.Return(pooledArray);
                        }
                    }

                    consumed += outChunkBytes;
                }

                // With nothing consumed the partial chunk simply stays buffered for the next push.
                if (consumed > 0)
                {
                    int remaining = _receiveBufferOffset - consumed;
                    if (remaining > 0)
                    {
                        // Moves the unconsumed tail to the front. Example: offset 500 with 320
                        // consumed leaves 180 bytes at index 0.
                        Buffer.BlockCopy(_receiveBuffer, consumed, _receiveBuffer, 0, remaining);
                        _receiveBufferOffset = remaining;
                    }
                    else
                    {
                        _receiveBufferOffset = 0;
                    }
                }

            }
        }

        /// <summary>
        /// Sample rate the encoder is fed at. G722 is the exception: it is
        /// always fed at 8 kHz, whatever clock rate its format advertises.
        /// </summary>
        private static int GetEncoderInputRate(AudioFormat audioFormat)
            => audioFormat.Codec == AudioCodecsEnum.G722 ? 8000 : audioFormat.ClockRate;

        private static bool RequiresPcmPreparation(AudioFormat audioFormat)
        {
            // A channel count of zero or less is treated as mono.
            int channels = audioFormat.ChannelCount > 0 ? audioFormat.ChannelCount : 1;
            // Only 8 kHz mono input reaches the encoder unconverted.
            return GetEncoderInputRate(audioFormat) != 8000 || channels != 1;
        }

        /// <summary>
        /// Converts a decoded 8 kHz MONO received leg (the agent side is mono;
        /// only the RTP clock is 8 kHz) to the format the SELECTED codec
        /// advertises: its encoder input sample rate and channel layout.
        /// 16 kHz mono is up-sampled 2:1; any other rate is linearly
        /// interpolated and fanned out to the advertised channel count.
        /// </summary>
        private static (short[] buffer, int length) PreparePcmForEncoder(ReadOnlySpan<short> input8kMono, AudioFormat audioFormat)
        {
            int targetRate = GetEncoderInputRate(audioFormat);
            int channels = audioFormat.ChannelCount > 0 ? audioFormat.ChannelCount : 1;

            if (targetRate == 8000)
            {
                // No rate conversion needed — but the channel layout still must
                // match what the codec advertises.
                int outLength = input8kMono.Length * channels;
                // Rent may return a longer array; callers must use the returned length, not the
                // array length.
                short[] fanned = ArrayPool<short>.Shared.Rent(outLength);
                Span<short> fannedSpan = fanned.AsSpan(0, outLength);
                for (int i = 0; i < input8kMono.Length; i++)
                {
                    short sample = input8kMono[i];
                    int baseIndex = i * channels;
                    for (int c = 0; c < channels; c++)
                        fannedSpan[baseIndex + c] = sample;
                }
                return (fanned, outLength);
            }
            if (targetRate == 16000 && channels == 1)
            {
                // A true 2:1 up-sampling (deterministic, no byte duplication).
                int length = input8kMono.Length * 2;
                short[] upsampled = ArrayPool<short>.Shared.Rent(length);
                Span<short> destination = upsampled.AsSpan(0, length);
                for (int i = 0; i < input8kMono.Length; i++)
                {
                    short current = input8kMono[i];
                    short next = i + 1 < input8kMono.Length ? input8kMono[i + 1] : current;
                    int destinationIndex = i * 2;
                    destination[destinationIndex] = current;
                    // Each inserted sample is the midpoint of its neighbours. Example: 100 and 200
                    // give 150, and the last input sample repeats itself.
                    destination[destinationIndex + 1] = (short)((current + next) / 2);
                }
                return (upsampled, length);
            }

            // Example: 160 input samples at a 48000 target give 960 output samples, or 1920 values
            // for two channels.
            int outputSamples = (int)Math.Round(input8kMono.Length * (targetRate / 8000.0));
            int totalLength = outputSamples * channels;
            short[] resampledBuffer = ArrayPool<short>.Shared.Rent(totalLength);
            Span<short> resampled = resampledBuffer.AsSpan(0, totalLength);
            for (int i = 0; i < outputSamples; i++)
            {
                // Steps through the input at 8000/targetRate per output sample, 1/6 for a 48 kHz
                // target.
                double sourceIndex = i * (8000.0 / targetRate);
                int left = (int)sourceIndex;
                double frac = sourceIndex - left;

                short interpolated;
                // Holding the last sample keeps left + 1 inside the input; an empty input yields
                // no output samples, so this is never reached with length zero.
                if (left >= input8kMono.Length - 1)
                {
                    interpolated = input8kMono[input8kMono.Length - 1];
                }
                else
                {
                    interpolated = (short)Math.Round(input8kMono[left] + (input8kMono[left + 1] - input8kMono[left]) * frac);
                }

                int baseIndex = i * channels;
                for (int c = 0; c < channels; c++)
                    resampled[baseIndex + c] = interpolated;
            }
            return (resampledBuffer, totalLength);
        }

        private async Task ConsumeAudioChannel()
        {
            // Copied to a local because Dispose sets _cts to null while this loop may still be
            // running.
            CancellationTokenSource localCts = _cts;
            if (localCts == null) return;
            CancellationToken token = localCts.Token;
            try
            {
                // The audio clock decouples frame production from the send
                // pipeline. A queued frame is emitted immediately; when no
                // fresh payload is available the emitter produces encoded
                // silence. This keeps RTP flowing at 20ms cadence and keeps
                // encoding out of the receive path.
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
                // The anchor and framesEmitted together define the ideal schedule; both must be
                // reset together or due will be skewed.
                long anchor = Stopwatch.GetTimestamp();
                long framesEmitted = 0;
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    if (_isPaused || _currentSelectedAudioFormat.IsEmpty() || OnAudioSourceEncodedSample == null)
                    {
                        // Re-anchor on resume so a paused stretch does not
                        // trigger a catch-up burst of stale frames.
                        anchor = Stopwatch.GetTimestamp();
                        framesEmitted = 0;
                        continue;
                    }

                    // ELAPSED-TIME-DRIVEN dispatch: the number of frames emitted
                    // is determined by elapsed MONOTONIC time, not by counting
                    // timer ticks. When a tick serves more than one 20 ms slot
                    // (scheduler stall / GC pause) the missed slots are emitted
                    // immediately. Capped at 5 slots per wake so a long stall
                    // cannot produce an unbounded catch-up burst.
                    long elapsedMs = (Stopwatch.GetTimestamp() - anchor) * 1000 / Stopwatch.Frequency;
                    // Example: 100 ms after the anchor with 3 frames already emitted, due is
                    // 100/20 - 3 = 2 slots this tick.
                    long due = elapsedMs / 20 - framesEmitted;
                    if (due < 1) due = 1;   // guarantee at least one frame per tick
                    if (due > 5) due = 5;

                    for (long slot = 0; slot < due; slot++)
                    {
                        if (_audioChannel.Reader.TryRead(out var rawAudio))
                        {
                            // framesEmitted advances even when encoding fails, because
                            // EncodeAndSendAsync catches its own errors; a bad frame still uses up
                            // its slot.
                            await EncodeAndSendAsync(rawAudio).ConfigureAwait(false);
                            framesEmitted++;
                        }
                        else
                        {
                            await SendSilenceAsync().ConfigureAwait(false);
                            framesEmitted++;
                            break; // no queued audio left — resume on the next tick
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when a call disconnects and the source is closed.
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in ConsumeAudioChannel: " + ex.Message);
                OnAudioSourceError?.Invoke(ex.Message);
            }
        }

        private async Task EncodeAndSendAsync((uint rtpDuration, Memory<short> sample) rawAudio)
        {
            short[] rawAudioBuffer = null;
            short[] preparedAudioBuffer = null;
            byte[] encodedBuffer = null;
            try
            {
                if (MemoryMarshal.TryGetArray((ReadOnlyMemory<short>)rawAudio.sample, out var arraySegment))
                {
                    rawAudioBuffer = arraySegment.Array;
                }

                // Ducking scales the pooled samples in place; this is allowed because the frame's
                // buffer belongs to this call until the finally block returns it.
                if (Stopwatch.GetTimestamp() < Interlocked.Read(ref _duckUntilTimestamp))
                {
                    var samples = rawAudio.sample.Span;
                    if (TALK_DUCK_GAIN <= 0f)
                    {
                        samples.Clear();
                    }
                    else
                    {
                        for (int i = 0; i < samples.Length; i++)
                            samples[i] = (short)(samples[i] * TALK_DUCK_GAIN);
                    }
                }

                var audioSpan = (ReadOnlySpan<short>)rawAudio.sample.Span;
                if (RequiresPcmPreparation(_currentSelectedAudioFormat))
                {
                    var prepared = PreparePcmForEncoder(audioSpan, _currentSelectedAudioFormat);
                    preparedAudioBuffer = prepared.buffer;
                    audioSpan = new ReadOnlySpan<short>(prepared.buffer, 0, prepared.length);
                }

                encodedBuffer = ArrayPool<byte>.Shared.Rent(4096);
                int encodedSampleLength;
                // Every encoder call, real or silence, is made under _encoderLock.
                lock (_encoderLock)
                {
                    encodedSampleLength = _audioEncoder.EncodeAudio(audioSpan, encodedBuffer, _currentSelectedAudioFormat);
                }

                if (encodedSampleLength > 0 && OnAudioSourceEncodedSample != null)
                {
                    var encodedMemory = new ReadOnlyMemory<byte>(encodedBuffer, 0, encodedSampleLength);
                    // Await handler — the emitter loop must not outrun the
                    // send pipeline; pacing happens in the host RTP route.
                    await OnAudioSourceEncodedSample(rawAudio.rtpDuration, encodedMemory).ConfigureAwait(false);
                }
            }
            catch (Exception encErr)
            {
                Console.WriteLine("Audio Encode error: " + encErr.Message);
            }
            finally
            {
                // Each pooled buffer is returned exactly once here, on success and on failure
                // alike.
                if (rawAudioBuffer != null)
                {
                    ArrayPool<short>.Shared.Return(rawAudioBuffer);
                }
                if (preparedAudioBuffer != null)
                {
                    ArrayPool<short>.Shared.Return(preparedAudioBuffer);
                }
                if (encodedBuffer != null)
                {
                    ArrayPool<byte>.Shared.Return(encodedBuffer);
                }
            }
        }

        /// <summary>
        /// Emits one encoded 20 ms silence frame (all-zero 8 kHz leg, encoded
        /// through the same selected codec + _encoderLock as real audio).
        /// No-op until a format is selected or when no consumer is subscribed.
        /// </summary>
        private async Task SendSilenceAsync()
        {
            // Captured once so the null check and the call use the same delegate.
            var handler = OnAudioSourceEncodedSample;
            if (handler == null || _currentSelectedAudioFormat.IsEmpty())
                return;

            // Allocated once and never written to, so it stays all zeros.
            _silencePcm ??= new short[160];
            _silenceEncoded ??= new byte[4096];

            short[] prepared = null;
            try
            {
                var audioSpan = (ReadOnlySpan<short>)_silencePcm;
                if (RequiresPcmPreparation(_currentSelectedAudioFormat))
                {
                    var p = PreparePcmForEncoder(audioSpan, _currentSelectedAudioFormat);
                    prepared = p.buffer;
                    audioSpan = new ReadOnlySpan<short>(p.buffer, 0, p.length);
                }

                int encodedLength;
                lock (_encoderLock)
                {
                    encodedLength = _audioEncoder.EncodeAudio(audioSpan, _silenceEncoded, _currentSelectedAudioFormat);
                }

                if (encodedLength > 0)
                {
                    // Silence frames take the current per-frame RTP duration rather than one
                    // captured when audio was queued.
                    await handler(rtpDurationPerOutputFrame,
                        new ReadOnlyMemory<byte>(_silenceEncoded, 0, encodedLength)).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // Silence is best-effort; a failed encode simply skips this frame.
            }
            finally
            {
                if (prepared != null)
                {
                    ArrayPool<short>.Shared.Return(prepared);
                }
            }
        }

        public void Dispose()
        {
            using (_disposeLock.EnterScope())
            {
                // Setting _cts to null below makes a second Dispose skip cancelling and waiting.
                if (_cts != null) // Use _cts as cleanup marker
                {
                    _cts.Cancel();
                    try
                    {
                        // The wait is capped at one second; if the emitter is still inside a send,
                        // disposal continues without it.
                        _audioEmitter?.Wait(1000); // Wait gently for emitter loop to close cleanly
                    }
                    catch (AggregateException)
                    {
                        // Ignore: expected OperationCanceled.
                    }
                    catch (ObjectDisposedException)
                    {
                        // Ignore.
                    }
                    _cts.Dispose();
                    _cts = null;
                }

                if (_audioEncoder != null)
                {
                    _audioEncoder.Dispose();
                    _audioEncoder = null;
                }

                if (_audioChannel != null)
                {
                    // Frames still queued own rented arrays that nothing else will return.
                    while (_audioChannel.Reader.TryRead(out var rawAudio))
                    {
                        if (MemoryMarshal.TryGetArray((ReadOnlyMemory<short>)rawAudio.sample, out var segment))
                        {
                            ArrayPool<short>.Shared.Return(segment.Array);
                        }
                    }
                }
            }
        }
    }
}
