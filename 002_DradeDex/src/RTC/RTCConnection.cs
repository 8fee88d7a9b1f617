/*
 * Wraps a SIPSorcery RTCPeerConnection as a send-only audio and video peer that answers remote SDP
 * offers. CreatePeerConnection must run first: it turns the AddServerConfig entries into ICE
 * servers, builds the FFmpeg encoder, the audio and video sources and the TWCC bitrate controller,
 * adds send-only tracks, and subscribes to peer events. OnOfferRequest then applies the remote
 * offer and hands the answer to the callbacks, while ICE candidates flow out through callbacks and
 * in through AddIceCandidate. Once ICE connects, the sources start, and their encoded samples are
 * sent over the peer connection. RTCP TWCC feedback drives the bitrate controller, which retunes
 * both encoder bitrate and pacing. Remote data channels live in a label-keyed dictionary guarded
 * by a lock and shared by the receive and send paths; Dispose unhooks everything.
 */
using FFmpeg.AutoGen;
using SIPSorcery.Net;
using System.Net;
using System.Drawing;
using SIPSorcery.Media;
using SIPSorcery.Sys;
using SIPSorceryMedia.FFmpeg;
using SIPSorceryMedia.Abstractions;
using System.Linq;
using System.Text.RegularExpressions;

namespace RTC
{
    /// <summary>
    /// Primary constructor; a null callbacks object throws ArgumentNullException when the
    /// _callbacks field initializer runs, before the instance is usable.
    /// </summary>
    public class RTCConnection(RTCConnectionCallbacks callbacks) : IDisposable
    {
        public delegate void LogEventHandler(string level, string message);

        /// <summary>
        /// Static, so a single subscriber receives log lines from every instance; it is also handed
        /// to the FFmpeg encoder and wrapped into the video source's Log delegate.
        /// </summary>
        public static event LogEventHandler? Logger;

        /// <summary>
        /// These media objects stay null until CreatePeerConnection succeeds, and Dispose sets the
        /// sources, encoder and controller back to null; the null-conditional calls in the public
        /// forwarding methods rely on that.
        /// </summary>
        private AgentVideoSource _videoSource;
        private AgentAudioSource _audioSource;
        private AdvancedTWCCBitrateController _bitrateController;
        private RTCPeerConnection _pc;
        private readonly Dictionary<string, RTCDataChannel> _channels = new();
        /// <summary>
        /// Guards _channels, which is written from peer-connection data channel events and read by
        /// the send and buffered-amount methods on caller threads.
        /// </summary>
        private readonly Lock _channelsLock = new();
        private FFmpegVideoEncoder _ffmpegEncoder;
        private readonly RTCConnectionCallbacks _callbacks = callbacks ?? throw new ArgumentNullException(nameof(callbacks));
        /// <summary>
        /// One ICE server entry; Password is only copied into the peer configuration when Username
        /// is non-empty.
        /// </summary>
        private class ServerConfig(string url, string username, string password)
        {
            public string Url = url;
            public string? Username = username;
            public string? Password = password;
        }
        /// <summary>
        /// Read only inside CreatePeerConnection, so entries added after the peer connection exists
        /// have no effect on it.
        /// </summary>
        private readonly List<ServerConfig> _iceServers = new();
        /// <summary>
        /// Set first thing in Dispose; the send handlers and AddIceCandidate check it so that work
        /// arriving during teardown is dropped.
        /// </summary>
        private bool _disposed;

        public bool IsAlexa;
        /// <summary>
        /// Copied into the encoder and the bitrate controller inside CreatePeerConnection, so it
        /// must be set before that call to take effect.
        /// </summary>
        public bool IsLocal;
        /// <summary>
        /// Null until the remote side negotiates video formats; holds the codec of the first
        /// negotiated format.
        /// </summary>
        private VideoCodecsEnum? _negotiatedVideoCodec;
        /// <summary>
        /// Starts at 0, so the first PLI or FIR is honoured as soon as Environment.TickCount64
        /// exceeds 2000.
        /// </summary>
        private long _lastKeyFrameRequestMs;

        // Audio/Video formats
        static readonly AudioFormat[] _supportedFormats =
        [
            new AudioFormat(111, "OPUS", 48000, 2, null),
            new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU),
            new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA),
            new AudioFormat(SDPWellKnownMediaFormatsEnum.G722),
            new AudioFormat(SDPWellKnownMediaFormatsEnum.G729)
        ];

        /// <summary>
        /// Returns 0 before CreatePeerConnection or after Dispose, because _videoSource is null
        /// then.
        /// </summary>
        public int MaxMacroBlocks => _videoSource?.MaxH264Macroblocks ?? 0;

        /// <summary>
        /// Returns null, leaving every media object uncreated, when the RTCPeerConnection
        /// constructor throws; otherwise returns the wired-up connection that the remaining methods
        /// operate on.
        /// </summary>
        public RTCPeerConnection CreatePeerConnection(bool forceH264, string gpuEncoder, int framerate)
        {
            RTCConfiguration config = new()
            {
                iceServers = new List<RTCIceServer>(),
                X_UseRtpFeedbackProfile = true,
            };

            // A server with an empty or null username gets only its URL, so any password given
            // without a username is dropped.
            _iceServers.ForEach(svr =>
            {
                RTCIceServer server = new() { urls = svr.Url };
                if (!string.IsNullOrEmpty(svr.Username))
                {
                    server.username = svr.Username;
                    server.credential = svr.Password;
                }
                config.iceServers.Add(server);
            });

            try
            {
                _pc = new RTCPeerConnection(config, 0, null, false);
            }
            catch (Exception ex)
            {
                Logger?.Invoke("error", ex.Message);
                return null;
            }

            // The encoder is shared: the video source encodes with it and
            // BitrateController_OnBitrateChange adjusts its bitrate directly.
            _ffmpegEncoder = new FFmpegVideoEncoder(framerate, null, forceH264, gpuEncoder, Logger);
            _ffmpegEncoder.IsLocal = IsLocal;

            _videoSource = new AgentVideoSource(_ffmpegEncoder);
            _videoSource.Log = (level, msg) => Logger?.Invoke(level, msg);
            // The lambda reads _pc each time it is called, so it reports the current video send
            // backlog and 0 when there is no connection or video stream.
            _videoSource.GetSendBacklogMs = () => _pc?.VideoStream?.VideoSendBacklogMs ?? 0;
            _audioSource = new AgentAudioSource(new AudioEncoder(_supportedFormats));

            // C# evaluates arguments left to right, so each Add uses the current id as key before
            // extensionId++ advances it: TWCC gets 1, video abs-send-time 2 and audio
            // abs-send-time 3, keeping key and extension id equal and unique across both tracks.
            int extensionId = 1;
            Dictionary<int, RTPHeaderExtension> videoExtensions = new();
            videoExtensions.Add(extensionId, RTPHeaderExtension.GetRTPHeaderExtension(extensionId++, "http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01", SDPMediaTypesEnum.video));
            videoExtensions.Add(extensionId, RTPHeaderExtension.GetRTPHeaderExtension(extensionId++, "http://www.webrtc.org/experiments/rtp-hdrext/abs-send-time", SDPMediaTypesEnum.video));
            Dictionary<int, RTPHeaderExtension> audioExtensions = new();
            audioExtensions.Add(extensionId, RTPHeaderExtension.GetRTPHeaderExtension(extensionId++, "http://www.webrtc.org/experiments/rtp-hdrext/abs-send-time", SDPMediaTypesEnum.audio));

            // Event chain: encoder statistics set the controller's ceiling, TWCC feedback makes it
            // pick a bitrate, and OnBitrateChange pushes that bitrate to the encoder and the video
            // pacer.
            _bitrateController = new AdvancedTWCCBitrateController(null) { IsLocal = IsLocal };
            _bitrateController.OnBitrateChange += BitrateController_OnBitrateChange;
            _videoSource.OnVideoEncoderStatistics += VideoSource_OnVideoEncoderStatistics;
            _videoSource.OnVideoSourceEncodedSample += VideoSource_OnVideoSourceEncodedSample;
            _audioSource.OnAudioSourceEncodedSample += AudioSource_OnAudioSourceEncodedSample;

            // Add the tracks we have to our session based on the audio and video sources we are using.
            MediaStreamTrack vidTrack = new MediaStreamTrack(
                SDPMediaTypesEnum.video,
                false,
                _videoSource.GetVideoSourceFormats().Select(x => new SDPAudioVideoMediaFormat(x)).ToList(),
                MediaStreamStatusEnum.SendOnly,
                null,
                videoExtensions);
            Random random = new Random();
            // Random.Next(1, int.MaxValue) yields 1 through int.MaxValue - 1, so the SSRC is never
            // 0 and always fits a positive int.
            vidTrack.Ssrc = (uint)random.Next(1, int.MaxValue);
            _pc.addTrack(vidTrack);

            MediaStreamTrack audTrack = new MediaStreamTrack(
                SDPMediaTypesEnum.audio,
                false,
                _audioSource.GetAudioSourceFormats().Select(x => new SDPAudioVideoMediaFormat(x)).ToList(),
                MediaStreamStatusEnum.SendOnly,
                null,
                audioExtensions);
            audTrack.Ssrc = (uint)random.Next(1, int.MaxValue);
            _pc.addTrack(audTrack);

            // Hook up events
            _pc.onconnectionstatechange += Pc_OnConnectionStateChange;
            // Every handler attached here is detached again in Dispose; a new subscription needs a
            // matching removal there.
            _pc.onicecandidate += Pc_OnIceCandidate;
            _pc.oniceconnectionstatechange += Pc_OnIceConnectionStateChange;
            _pc.ondatachannel += Pc_OnDataChannel;
            _pc.onicegatheringstatechange += Pc_OnIceGatheringStateChange;
            _pc.OnReceiveReport += Pc_OnReceiveReport;
            _pc.OnVideoFormatsNegotiated += Pc_OnVideoFormatsNegotiated;
            _pc.OnAudioFormatsNegotiated += Pc_OnAudioFormatsNegotiated;
            _pc.onicecandidateerror += Pc_OnIceCandidateError;

            return _pc;
        }

        /// <summary>
        /// Only the first negotiated format is used; it fixes both the codec reported by
        /// IsNegotiatedH264 and the format the video source encodes.
        /// </summary>
        private void Pc_OnVideoFormatsNegotiated(List<VideoFormat> formats)
        {
            if (formats == null || formats.Count == 0)
            {
                Logger?.Invoke("error", "No negotiated video formats were provided.");
                return;
            }

            _negotiatedVideoCodec = formats[0].Codec;
            _videoSource?.SetVideoSourceFormat(formats[0]);
        }

        /// <summary>
        /// False until video formats have been negotiated, since _negotiatedVideoCodec is null
        /// until then.
        /// </summary>
        public bool IsNegotiatedH264 => _negotiatedVideoCodec == VideoCodecsEnum.H264;

        /// <summary>
        /// As with video, only the first negotiated audio format is applied to the audio source.
        /// </summary>
        private void Pc_OnAudioFormatsNegotiated(List<AudioFormat> formats)
        {
            if (formats == null || formats.Count == 0)
            {
                Logger?.Invoke("error", "No negotiated audio formats were provided.");
                return;
            }

            _audioSource?.SetAudioSourceFormat(formats[0]);
        }

        private void Pc_OnIceCandidateError(RTCIceCandidate candidate, string error)
        {
            Logger?.Invoke("error", $"Error adding remote ICE candidate. {error} {candidate}");
        }

        /// <summary>
        /// Called when a DataChannel has a message ready to read.
        /// </summary>
        private void DataChannel_OnMessage(RTCDataChannel dc, DataChannelPayloadProtocols protocol, ReadOnlySpan<byte> data)
        {
            // 10 << 20 is 10,485,760 bytes; larger messages and messages without a channel are
            // logged and dropped before reaching the callbacks.
            if (dc == null || data.Length > (10 << 20))
            {
                Logger?.Invoke("error", $"Rejected data channel message of {data.Length} bytes.");
                return;
            }

            // Only WebRTC_String payloads are decoded as UTF-8 text; every other protocol goes to
            // OnBinaryMessage as raw bytes. The span cannot be stored on the heap, so a callback
            // that keeps the bytes must copy them.
            if (protocol == DataChannelPayloadProtocols.WebRTC_String)
            {
                _callbacks.OnDataMessage?.Invoke(dc.label, System.Text.Encoding.UTF8.GetString(data));
            }
            else
            {
                _callbacks.OnBinaryMessage?.Invoke(dc.label, data);
            }
        }

        /// <summary>
        /// The same bitrate goes to the encoder and the video pacer, so the send rate follows what
        /// the encoder produces.
        /// </summary>
        private void BitrateController_OnBitrateChange(object sender, BitrateUpdateEventArgs args)
        {
            _ffmpegEncoder.AdjustStream(args.Bitrate);
            _pc?.VideoStream?.SetVideoPacingRate(args.Bitrate);
        }

        private void VideoSource_OnVideoEncoderStatistics(object sender, VideoEncoderStatistics e)
        {
            _bitrateController?.CalculateMaxBitrate(e.Width, e.Height, e.FPS, e.Codec, e.EncoderMaxBitrate);
        }

        /// <summary>
        /// Samples are dropped once disposed or before a connection exists; send exceptions are
        /// logged at debug level so they do not propagate back into the video source.
        /// </summary>
        private async Task VideoSource_OnVideoSourceEncodedSample(uint duration, ReadOnlyMemory<byte> sample)
        {
            if (_pc != null && !_disposed)
            {
                try
                {
                    await _pc.SendVideoAsync(duration, sample).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger?.Invoke("debug", $"SendVideo: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Same guard and error handling as the video path, for encoded audio.
        /// </summary>
        private async Task AudioSource_OnAudioSourceEncodedSample(uint duration, ReadOnlyMemory<byte> sample)
        {
            if (_pc != null && !_disposed)
            {
                try
                {
                    await _pc.SendAudioAsync(duration, sample).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger?.Invoke("debug", $"SendAudio: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Being async void, any exception escaping here could not be observed by the caller, so
        /// everything is caught and logged. A failed state closes the connection; the closed state
        /// stops video, then audio, before raising OnClosed.
        /// </summary>
        private async void Pc_OnConnectionStateChange(RTCPeerConnectionState state)
        {
            Logger?.Invoke("debug", $"Peer connection state change to {state}.");

            try
            {
                if (state == RTCPeerConnectionState.failed)
                {
                    _pc?.Close("ice disconnection");
                }
                else if (state == RTCPeerConnectionState.closed)
                {
                    await _videoSource.CloseVideo().ConfigureAwait(false);
                    await _audioSource.CloseAudio().ConfigureAwait(false);
                    _callbacks.OnClosed?.Invoke();
                }
            }
            catch (Exception ex)
            {
                Logger?.Invoke("error", ex.Message);
            }
        }

        /// <summary>
        /// Gets called when our local ICE agent finds a potential ICE candidate. This method is the signal to send to send the candidate
        /// to the remote party so it can attempt to connect to us.
        /// </summary>
        /// <param name="iceCandidate"></param>
        private void Pc_OnIceCandidate(RTCIceCandidate iceCandidate)
        {
            // Null candidates are ignored; gathering completion is reported separately through
            // OnIceComplete.
            if (iceCandidate == null)
            {
                return;
            }

            _callbacks.OnIceCandidate?.Invoke(iceCandidate.sdpMid, (int)iceCandidate.sdpMLineIndex, iceCandidate.candidate);
        }

        private void Pc_OnIceConnectionStateChange(RTCIceConnectionState state)
        {
            // The callback receives the ICE state as its numeric enum value.
            _callbacks.OnIceConnectionChange?.Invoke((uint)state);

            // Once ICE transitions to `connected`, log the nominated candidate pair.
            if (state == RTCIceConnectionState.connected)
            {
                // A failure while logging the nominated pair is caught so it cannot prevent the
                // sources from starting below.
                try
                {
                    ChecklistEntry nominated = _pc?.GetRtpChannel()?.NominatedEntry;
                    if (nominated != null)
                    {
                        Logger?.Invoke("info", $"ICE connected via {nominated.LocalCandidate?.type} -> {nominated.RemoteCandidate?.type} " +
                            $"({nominated.LocalCandidate?.ToShortString()} -> {nominated.RemoteCandidate?.ToShortString()})");
                    }
                }
                catch (Exception ex)
                {
                    Logger?.Invoke("debug", $"Nominated pair log: {ex.Message}");
                }

                // Start streaming.
                _audioSource.StartAudio().ConfigureAwait(false);
                // Neither start task is awaited, so this handler returns before streaming begins
                // and does not observe their exceptions.
                _videoSource.StartVideo().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Store all mention of all Datachannels created
        /// </summary>
        /// <param name="dataChannel"></param>
        private void Pc_OnDataChannel(RTCDataChannel dataChannel)
        {
            if (dataChannel == null)
            {
                return;
            }
            lock (_channelsLock)
            {
                // A null label is stored under the empty string, matching the lookups in the send
                // methods.
                string label = dataChannel.label ?? string.Empty;
                // When a channel with the same label is re-announced, the old channel's handler is
                // removed first, so only the newest channel for a label delivers messages.
                if (_channels.TryGetValue(label, out RTCDataChannel existing) && existing != null)
                {
                    existing.onmessage -= DataChannel_OnMessage;
                }
                _channels[label] = dataChannel;
            }

            // Subscribe out here so a duplicate-label re-announce that happens to
            // carry the same reference doesn't end up double-subscribed.
            dataChannel.onmessage += DataChannel_OnMessage;
        }

        /// <summary>
        /// OnIceComplete is raised with this instance as the sender and only for the complete
        /// gathering state.
        /// </summary>
        private void Pc_OnIceGatheringStateChange(RTCIceGatheringState state)
        {
            // this event freezes when connectionState goes to completed/connected
            // should monitor iceGatheringState
            // https://github.com/sipsorcery-org/sipsorcery/issues/563
            if (state == RTCIceGatheringState.complete)
            {
                _callbacks.OnIceComplete?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Pc_OnReceiveReport(IPEndPoint remoteEndPoint, SDPMediaTypesEnum mediaType, RTCPCompoundPacket report)
        {
            // TWCC drives our bandwidth controller. Each compound packet can contain
            // multiple TWCC feedback reports -- drain them all.
            if (report.TWCCFeedbacks.Count > 0)
            {
                // The tracker is null when there is no video stream; it is passed through to
                // ProcessFeedback as is.
                TwccSentPacketTracker tracker = _pc?.VideoStream?.TwccSentPackets;
                foreach (RTCPTWCCFeedback twcc in report.TWCCFeedbacks)
                {
                    _bitrateController?.ProcessFeedback(twcc, tracker);
                }
            }

            // Keyframe requests (PLI / FIR) force an encoder keyframe so the receiver recovers.
            RTCPFeedback psfb = report.Feedback;
            if (psfb == null) return;
            switch (psfb.Header.PacketType)
            {
                case RTCPReportTypesEnum.PSFB:
                {
                    // The feedback message type is narrowed through byte before conversion to the
                    // payload-specific feedback enum.
                    PSFBFeedbackTypesEnum fbType = (PSFBFeedbackTypesEnum)(byte)psfb.Header.FeedbackMessageType;
                    if (fbType == PSFBFeedbackTypesEnum.PictureLossIndication
                        || fbType == PSFBFeedbackTypesEnum.FullIntraRequest)
                    {
                        // Coalesce bursts. Overly chatty decoders can send PLI at the rate
                        // of dozens per second when they experience a burst of loss; each
                        // forced IDR is a full frame's worth of bitrate.
                        long now = Environment.TickCount64;
                        // Throttle to one forced keyframe per 2000 ms. Example: requests at
                        // 10,000, 10,500 and 12,100 ms force a keyframe at 10,000, ignore 10,500
                        // (a 500 ms gap) and force again at 12,100 (a 2,100 ms gap).
                        if (now - _lastKeyFrameRequestMs > 2000)
                        {
                            _lastKeyFrameRequestMs = now;
                            _videoSource?.ForceKeyFrame();
                        }
                    }
                    break;
                }
            }
        }

        private void VideoRtcpSession_OnReportReadyToSend(SDPMediaTypesEnum typ, RTCPCompoundPacket compoundPacket)
        {
        }

        /// <summary>
        /// An empty, whitespace-only or over-long offer closes the connection. Only after the offer
        /// is normalised is _pc checked, and a missing connection just logs. Example: target
        /// "640c1f" turns "profile-level-id=42001f" into "profile-level-id=640c1f", while a
        /// five-character or non-hex target falls back to the default.
        /// </summary>
        public async Task OnOfferRequest(string remoteSdp, string targetProfile)
        {
            // 1 << 20 is 1,048,576 characters, the largest offer accepted.
            if (string.IsNullOrWhiteSpace(remoteSdp) || remoteSdp.Length > 1 << 20)
            {
                Logger?.Invoke("error", "Rejected empty or oversized remote SDP offer.");
                _pc?.Close("invalid remote description");
                return;
            }

            // Rewrite every H.264 profile-level-id in the offer to the requested
            // profile, defaulting to 42e028 when none or an invalid one is given.
            string targetProfileHex = string.IsNullOrEmpty(targetProfile) || !Regex.IsMatch(targetProfile, "^[0-9A-Fa-f]{6}$")
                ? "42e028"
                : targetProfile;
            string normalizedRemoteSdp = Regex.Replace(
                remoteSdp,
                "profile-level-id=[0-9A-Fa-f]{6}",
                "profile-level-id=" + targetProfileHex);

            if (_pc == null)
            {
                Logger?.Invoke("error", "Cannot process offer: peer connection was not created.");
                return;
            }

            RTCSessionDescriptionInit init = new RTCSessionDescriptionInit
            {
                sdp = normalizedRemoteSdp,
                type = RTCSdpType.offer
            };

            // A rejected remote description closes the peer connection, so the closed-state
            // handler then stops the sources and raises OnClosed.
            if (_pc.setRemoteDescription(init) != SetDescriptionResultEnum.OK)
            {
                Logger?.Invoke("error", "Failed to set remote description");
                _pc?.Close("failed to set remote description");
            }
            else
            {
                RTCSessionDescriptionInit answer = _pc.createAnswer(null);
                // The answer is applied locally and awaited before OnSuccessAnswer hands its SDP
                // to the signalling side.
                await _pc.setLocalDescription(answer).ConfigureAwait(false);
                _callbacks.OnSuccessAnswer?.Invoke(answer.sdp);
            }
        }

        /// <summary>
        /// A repeat call returns immediately. Teardown order: mark disposed so in-flight send
        /// handlers stop, detach data channels and every event handler, close and dispose the peer
        /// connection, dispose each source in its own try so one failure does not skip the other,
        /// then null the media fields so the forwarding methods become no-ops.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            Logger?.Invoke("debug", "Disposing RTCConnection.");

            lock (_channelsLock)
            {
                foreach (RTCDataChannel dc in _channels.Values)
                {
                    if (dc != null)
                    {
                        dc.onmessage -= DataChannel_OnMessage;
                    }
                }
                _channels.Clear();
            }

            if (_bitrateController != null)
            {
                _bitrateController.OnBitrateChange -= BitrateController_OnBitrateChange;
            }
            if (_videoSource != null)
            {
                _videoSource.OnVideoEncoderStatistics -= VideoSource_OnVideoEncoderStatistics;
                _videoSource.OnVideoSourceEncodedSample -= VideoSource_OnVideoSourceEncodedSample;
            }
            if (_audioSource != null)
            {
                _audioSource.OnAudioSourceEncodedSample -= AudioSource_OnAudioSourceEncodedSample;
            }

            if (_pc != null)
            {
                _pc.onconnectionstatechange -= Pc_OnConnectionStateChange;
                _pc.onicecandidate -= Pc_OnIceCandidate;
                _pc.oniceconnectionstatechange -= Pc_OnIceConnectionStateChange;
                _pc.ondatachannel -= Pc_OnDataChannel;
                _pc.onicegatheringstatechange -= Pc_OnIceGatheringStateChange;
                _pc.OnReceiveReport -= Pc_OnReceiveReport;
                _pc.OnVideoFormatsNegotiated -= Pc_OnVideoFormatsNegotiated;
                _pc.OnAudioFormatsNegotiated -= Pc_OnAudioFormatsNegotiated;
                _pc.onicecandidateerror -= Pc_OnIceCandidateError;

                if (_pc.VideoRtcpSession != null)
                {
                    _pc.VideoRtcpSession.OnReportReadyToSend -= VideoRtcpSession_OnReportReadyToSend;
                }

                // The connection-state handler is already detached at this point, so closing here
                // does not stop the sources a second time or raise OnClosed.
                if (_pc.connectionState != RTCPeerConnectionState.closed)
                {
                    _pc.Close("Disposing");
                }

                _pc.Dispose();
            }

            try
            {
                _videoSource?.Dispose();
            }
            catch (Exception ex)
            {
                Logger?.Invoke("error", ex.Message);
            }
            try
            {
                _audioSource?.Dispose();
            }
            catch (Exception ex)
            {
                Logger?.Invoke("error", ex.Message);
            }

            _videoSource = null;
            _audioSource = null;
            _ffmpegEncoder = null;
            _bitrateController = null;
        }

        /// <summary>
        /// Only entries added before CreatePeerConnection are used.
        /// </summary>
        public void AddServerConfig(string url, string username, string password)
        {
            _iceServers.Add(new ServerConfig(url, username, password));
        }

        public void AddIceCandidate(string sdpMid, int sdpMLineIndex, string candidate)
        {
            // Candidates are silently ignored when no connection exists, after Dispose, for any
            // m-line index other than 0, or when empty or longer than 4096 characters.
            if (_pc == null || _disposed || sdpMLineIndex != 0
                || string.IsNullOrEmpty(candidate) || candidate.Length > 4096)
            {
                return;
            }

            Logger?.Invoke("debug", "Added remote ICE candidate.");
            RTCIceCandidateInit candidateInit = new()
            {
                candidate = candidate,
                sdpMid = sdpMid,
                sdpMLineIndex = (ushort)sdpMLineIndex,
            };
            _pc.addIceCandidate(candidateInit);
        }

        /// <summary>
        /// Closing leads to the same closed-state handling as a failure: sources are stopped and
        /// OnClosed is raised.
        /// </summary>
        public void Stop(string reason)
        {
            _pc?.Close(reason);
        }

        public void DataChannelSendText(string label, string text)
        {
            RTCDataChannel dc;
            lock (_channelsLock)
            {
                // The lookup happens under the lock, but the send below happens outside it, so a
                // slow send does not block channel registration.
                _channels.TryGetValue(label ?? string.Empty, out dc);
            }

            // Text sent to an unknown or non-open channel is dropped without any log entry.
            if (dc != null && dc.readyState == RTCDataChannelState.open)
            {
                try { dc.send(text); }
                catch (Exception ex) { Logger?.Invoke("debug", $"DataChannel (text): {ex.Message}"); }
            }
        }

        public void DataChannelSendData(string label, ReadOnlySpan<byte> data)
        {
            RTCDataChannel dc;
            lock (_channelsLock)
            {
                _channels.TryGetValue(label ?? string.Empty, out dc);
            }

            // Same lookup and open-state rule as the text path, for binary data.
            if (dc != null && dc.readyState == RTCDataChannelState.open)
            {
                try { dc.send(data); }
                catch (Exception ex) { Logger?.Invoke("debug", $"DataChannel (data): {ex.Message}"); }
            }
        }

        // For C++, we lack an event-driven approach, only way to query is to place in a loop :(
        public ulong GetBufferedAmount(string label)
        {
            RTCDataChannel dc;
            lock (_channelsLock)
            {
                _channels.TryGetValue(label ?? string.Empty, out dc);
            }
            // An unknown label returns 0, the same value as an empty buffer, so callers cannot
            // tell the two apart.
            return dc?.bufferedAmount ?? 0;
        }

        public unsafe void PushFrame(nint frame, Size size, int stride, bool exactColor, AVPixelFormat fmt, bool keyFrame)
        {
            // Forwards the raw frame pointer and its layout unchanged; this does nothing before
            // CreatePeerConnection or after Dispose.
            _videoSource?.PushFrame(frame, size, stride, exactColor, fmt, keyFrame);
        }

        public unsafe void AddAudioSamples(ReadOnlySpan<byte> data)
        {
            _audioSource?.PushFrame(data);
        }

        // Forward a downlink duck request to the agent audio source.
        public void DuckAudioDownlink(int holdMs)
        {
            // The hold time is passed through unchanged to the audio source.
            _audioSource?.DuckDownlink(holdMs);
        }

        /// <summary>
        /// Mark the next encoded video frame as an IDR.
        /// </summary>
        public void ForceKeyFrame()
        {
            // Unlike the PLI and FIR path, this call is not subject to the 2000 ms throttle.
            _videoSource?.ForceKeyFrame();
        }

        /// <summary>
        /// Await any in-flight video send, then flush the video pacer.
        /// </summary>
        public async Task FlushVideoQueueAsync()
        {
            Task pending = _videoSource?.PendingSend;
            if (pending != null)
            {
                // Exceptions from the pending send are swallowed so the pacer flush still runs;
                // with no pending send, the flush runs straight away.
                try { await pending.ConfigureAwait(false); } catch { }
            }
            _pc?.VideoStream?.FlushVideoPacer();
        }
    }
}
