// Stand-in for SIPSorcery.Net's RTCPeerConnection and the types around it (not served), written from
// 002's calls. Real where it is small: the SDP offer is parsed and answered with the formats both sides
// share, the host candidate is a real UDP socket (on the loopback interface), a remote candidate
// connects, RTCP arriving on the socket is parsed and raised. Plain where the real stack would outgrow
// its callers: no ICE checks, DTLS, SRTP or SCTP; samples go out as plain RTP, split at 1200 bytes,
// each packet numbered with a transport-wide sequence number whose send time is remembered.

using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum { audio, video }
    public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }
    public enum RTCSdpType { offer, pranswer, answer, rollback }
    public enum SetDescriptionResultEnum { OK, Error }
    public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
    public enum RTCIceConnectionState { @new, checking, connected, completed, disconnected, failed, closed }
    public enum RTCIceGatheringState { @new, gathering, complete }
    public enum RTCIceCandidateType { host, srflx, prflx, relay }
    public enum RTCDataChannelState { connecting, open, closing, closed }
    /// <summary>SCTP payload protocol identifiers (RFC 8831).</summary>
    public enum DataChannelPayloadProtocols { WebRTC_String = 51, WebRTC_Binary = 53 }

    public class RTCIceServer
    {
        public string urls;
        public string username;
        public string credential;
    }

    public class RTCConfiguration
    {
        public List<RTCIceServer> iceServers;
        public bool X_UseRtpFeedbackProfile;
    }

    public class RTCSessionDescriptionInit
    {
        public string sdp;
        public RTCSdpType type;
    }

    public class RTCAnswerOptions
    {
    }

    public class RTCIceCandidateInit
    {
        public string candidate;
        public string sdpMid;
        public ushort sdpMLineIndex;
    }

    public class RTCIceCandidate
    {
        public string candidate;
        public string sdpMid;
        public ushort sdpMLineIndex;
        public RTCIceCandidateType type;
        /// <summary>Null unless the candidate is a UDP one with an IP address.</summary>
        internal IPEndPoint EndPoint;

        public RTCIceCandidate(RTCIceCandidateInit init)
        {
            candidate = init.candidate;
            sdpMid = init.sdpMid;
            sdpMLineIndex = init.sdpMLineIndex;
            // candidate:<foundation> <component> <transport> <priority> <address> <port> typ <type> ...
            string[] f = (candidate ?? "").Replace("candidate:", "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length >= 8 && f[2].Equals("udp", StringComparison.OrdinalIgnoreCase) && f[6] == "typ"
                && IPAddress.TryParse(f[4], out IPAddress address) && ushort.TryParse(f[5], out ushort port) && Enum.TryParse(f[7], out type))
            {
                EndPoint = new IPEndPoint(address, port);
            }
        }

        public string ToShortString() => $"udp:{EndPoint} ({type})";

        public override string ToString() => candidate;
    }

    public class ChecklistEntry
    {
        public RTCIceCandidate LocalCandidate;
        public RTCIceCandidate RemoteCandidate;
    }

    public class RtpIceChannel
    {
        public ChecklistEntry NominatedEntry;
    }

    public class RTPHeaderExtension
    {
        public int Id;
        public string Uri;

        public static RTPHeaderExtension GetRTPHeaderExtension(int id, string uri, SDPMediaTypesEnum media) => new() { Id = id, Uri = uri };
    }

    public class SDPAudioVideoMediaFormat
    {
        internal readonly AudioFormat Audio;
        internal readonly VideoFormat Video;

        public SDPAudioVideoMediaFormat(AudioFormat format) => Audio = format;

        public SDPAudioVideoMediaFormat(VideoFormat format) => Video = format;

        /// <summary>Same codec and clock; for H.264 also the same packetization-mode (RFC 6184 8.2.2).</summary>
        internal bool Matches(SdpFormat offered) => Video.IsEmpty()
            ? string.Equals(offered.Name, Audio.FormatName, StringComparison.OrdinalIgnoreCase) && offered.ClockRate == Audio.RtpClockRate && offered.Channels == Math.Max(1, Audio.ChannelCount)
            : string.Equals(offered.Name, Video.FormatName, StringComparison.OrdinalIgnoreCase)
                && (Video.Codec != VideoCodecsEnum.H264 || (offered.Fmtp?.Contains("packetization-mode=1") == true) == (Video.Parameters?.Contains("packetization-mode=1") == true));
    }

    public class MediaStreamTrack
    {
        public SDPMediaTypesEnum Kind;
        public List<SDPAudioVideoMediaFormat> Capabilities;
        public MediaStreamStatusEnum StreamStatus;
        public Dictionary<int, RTPHeaderExtension> HeaderExtensions;
        public uint Ssrc { get; set; }
        // Sending state once a format is negotiated.
        internal int PayloadType = -1;
        internal ushort SeqNum;
        internal uint Timestamp;

        public MediaStreamTrack(SDPMediaTypesEnum kind, bool isRemote, List<SDPAudioVideoMediaFormat> capabilities,
            MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv, List<string> ssrcAttributes = null,
            Dictionary<int, RTPHeaderExtension> headerExtensions = null)
        {
            Kind = kind;
            Capabilities = capabilities;
            StreamStatus = streamStatus;
            HeaderExtensions = headerExtensions ?? new();
            SeqNum = (ushort)Random.Shared.Next();
            Timestamp = (uint)Random.Shared.Next();
        }
    }

    public delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, ReadOnlySpan<byte> data);

    /// <summary>Data channels are opened by the remote peer over SCTP, which the stand-in does not carry.</summary>
    public class RTCDataChannel
    {
        public string label { get; }
        public RTCDataChannelState readyState { get; }
        public ulong bufferedAmount { get; }
        public event OnDataChannelMessageDelegate onmessage;

        public void send(string message) => throw new NotSupportedException("No SCTP association.");

        public void send(ReadOnlySpan<byte> data) => throw new NotSupportedException("No SCTP association.");
    }

    public class VideoStream
    {
        private long _pacerFreeAtTicks;

        public TwccSentPacketTracker TwccSentPackets { get; } = new();

        /// <summary>Bits per second; 0 sends unpaced.</summary>
        public double VideoPacingRate { get; private set; }

        public double VideoSendBacklogMs => Math.Max(0, Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), Volatile.Read(ref _pacerFreeAtTicks)).TotalMilliseconds);

        public void SetVideoPacingRate(double bitrate) => VideoPacingRate = bitrate;

        public void FlushVideoPacer() => Volatile.Write(ref _pacerFreeAtTicks, 0);

        /// <summary>Waits for the packet's slot at the pacing rate.</summary>
        internal Task PaceAsync(int bytes)
        {
            double rate = VideoPacingRate;
            if (rate <= 0)
                return Task.CompletedTask;
            long now = Stopwatch.GetTimestamp();
            long slot = Math.Max(now, Volatile.Read(ref _pacerFreeAtTicks));
            Volatile.Write(ref _pacerFreeAtTicks, slot + (long)(bytes * 8 / rate * Stopwatch.Frequency));
            return slot > now ? Task.Delay(Stopwatch.GetElapsedTime(now, slot)) : Task.CompletedTask;
        }
    }

    public class RTCPeerConnection : IDisposable
    {
        private const string TransportCcUri = "http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01";
        private const int MaxPayload = 1200;

        private readonly int _bindPort;
        private readonly object _lock = new();
        private readonly string _iceUfrag = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _icePwd = Guid.NewGuid().ToString("N");
        private MediaStreamTrack _audioTrack;
        private MediaStreamTrack _videoTrack;
        private List<SdpMedia> _remoteMedia;
        private int _transportCcId;
        private int _transportSeq = -1;
        private Socket _socket;
        private IPEndPoint _remoteEndPoint;
        private readonly RtpIceChannel _iceChannel = new();

        public event Action<RTCPeerConnectionState> onconnectionstatechange;
        public event Action<RTCIceCandidate> onicecandidate;
        public event Action<RTCIceConnectionState> oniceconnectionstatechange;
        public event Action<RTCDataChannel> ondatachannel;
        public event Action<RTCIceGatheringState> onicegatheringstatechange;
        public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket> OnReceiveReport;
        public event Action<List<VideoFormat>> OnVideoFormatsNegotiated;
        public event Action<List<AudioFormat>> OnAudioFormatsNegotiated;
        public event Action<RTCIceCandidate, string> onicecandidateerror;

        /// <summary>
        /// configuration, portRange and videoAsPrimary are ignored in this stub, so no STUN or TURN
        /// server is ever contacted. SIPSorcery's RTCPeerConnection uses the ICE servers to gather
        /// server-reflexive and relay candidates.
        /// </summary>
        public RTCPeerConnection(RTCConfiguration configuration = null, int bindPort = 0, PortRange portRange = null, bool videoAsPrimary = false)
        {
            _bindPort = bindPort;
        }

        public RTCPeerConnectionState connectionState { get; private set; }

        public VideoStream VideoStream { get; } = new();

        /// <summary>
        /// This stub never sends RTCP sender or receiver reports, so OnReportReadyToSend never
        /// fires. SIPSorcery's RTCP session sends reports periodically and raises that event for
        /// each one.
        /// </summary>
        public RTCPSession VideoRtcpSession { get; } = new();

        public RtpIceChannel GetRtpChannel() => _iceChannel;

        public void addTrack(MediaStreamTrack track)
        {
            if (track.Kind == SDPMediaTypesEnum.audio)
                _audioTrack = track;
            else
                _videoTrack = track;
        }

        public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
        {
            List<SdpMedia> media = init?.sdp == null ? null : SdpMedia.Parse(init.sdp);
            if (media == null)
                return SetDescriptionResultEnum.Error;

            var audio = new List<AudioFormat>();
            var video = new List<VideoFormat>();
            foreach (SdpMedia m in media)
            {
                MediaStreamTrack track = m.Kind == "audio" ? _audioTrack : m.Kind == "video" ? _videoTrack : null;
                if (track == null || m.Port == 0)
                    continue;
                foreach (SdpFormat offered in m.Formats)
                {
                    SDPAudioVideoMediaFormat local = track.Capabilities.Find(x => x.Matches(offered));
                    if (local == null)
                        continue;
                    m.Accepted.Add(offered);
                    if (track.Kind == SDPMediaTypesEnum.audio)
                        audio.Add(new AudioFormat(offered.Id, local.Audio.FormatName, local.Audio.ClockRate, local.Audio.ChannelCount, offered.Fmtp));
                    else
                        video.Add(new VideoFormat(local.Video.Codec, offered.Id, 90000, offered.Fmtp));
                }
                if (m.Accepted.Count > 0)
                    track.PayloadType = m.Accepted[0].Id;
                if (track.Kind == SDPMediaTypesEnum.video)
                    m.Extensions.TryGetValue(TransportCcUri, out _transportCcId);
            }
            if (!media.Exists(m => m.Accepted.Count > 0))
                return SetDescriptionResultEnum.Error; // no offered audio or video shares a format with the tracks
            _remoteMedia = media;

            if (media.Exists(m => m.Kind == "video"))
                OnVideoFormatsNegotiated?.Invoke(video);
            if (media.Exists(m => m.Kind == "audio"))
                OnAudioFormatsNegotiated?.Invoke(audio);
            return SetDescriptionResultEnum.OK;
        }

        /// <summary>
        /// options is ignored, and the answer has no a=fingerprint or a=setup lines because no DTLS
        /// runs here. SIPSorcery's answer carries both.
        /// </summary>
        public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions options = null)
        {
            if (_remoteMedia == null)
                return null;

            var sdp = new StringBuilder();
            sdp.Append($"v=0\r\no=- {GetHashCode()} 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
            sdp.Append($"a=group:BUNDLE {string.Join(" ", _remoteMedia.Where(m => m.Accepted.Count > 0).Select(m => m.Mid))}\r\n");
            foreach (SdpMedia m in _remoteMedia)
            {
                if (m.Accepted.Count == 0)
                {
                    // Rejected: media kinds without a track or shared format, and data channels (no SCTP here).
                    sdp.Append($"m={m.Kind} 0 {m.Protocol} {m.FormatList}\r\nc=IN IP4 0.0.0.0\r\na=mid:{m.Mid}\r\n");
                    continue;
                }
                MediaStreamTrack track = m.Kind == "audio" ? _audioTrack : _videoTrack;
                sdp.Append($"m={m.Kind} 9 {m.Protocol} {string.Join(" ", m.Accepted.Select(f => f.Id))}\r\nc=IN IP4 0.0.0.0\r\n");
                sdp.Append($"a=ice-ufrag:{_iceUfrag}\r\na=ice-pwd:{_icePwd}\r\na=mid:{m.Mid}\r\na=rtcp-mux\r\na={track.StreamStatus.ToString().ToLowerInvariant()}\r\n");
                foreach (SdpFormat f in m.Accepted)
                {
                    sdp.Append($"a=rtpmap:{f.Id} {f.Name}/{f.ClockRate}{(f.Channels > 1 ? "/" + f.Channels : "")}\r\n");
                    if (f.Fmtp != null)
                        sdp.Append($"a=fmtp:{f.Id} {f.Fmtp}\r\n");
                    if (track.Kind == SDPMediaTypesEnum.video)
                        sdp.Append($"a=rtcp-fb:{f.Id} ccm fir\r\na=rtcp-fb:{f.Id} nack pli\r\na=rtcp-fb:{f.Id} transport-cc\r\n");
                }
                foreach (RTPHeaderExtension ext in track.HeaderExtensions.Values)
                {
                    if (m.Extensions.TryGetValue(ext.Uri, out int id))
                        sdp.Append($"a=extmap:{id} {ext.Uri}\r\n");
                }
                sdp.Append($"a=ssrc:{track.Ssrc} cname:{_iceUfrag}\r\n");
            }
            return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp.ToString() };
        }

        /// <summary>Gathers the host candidate: a UDP socket on the loopback interface.</summary>
        public Task setLocalDescription(RTCSessionDescriptionInit init)
        {
            bool connect;
            lock (_lock)
            {
                if (_socket != null || connectionState == RTCPeerConnectionState.closed)
                    return Task.CompletedTask;
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Only the loopback interface is bound, so a peer on another host cannot reach
                // this socket. SIPSorcery gathers host candidates on the machine's other
                // interfaces as well.
                _socket.Bind(new IPEndPoint(IPAddress.Loopback, _bindPort));
                _iceChannel.NominatedEntry ??= new ChecklistEntry();
                _iceChannel.NominatedEntry.LocalCandidate = new RTCIceCandidate(new RTCIceCandidateInit
                {
                    candidate = $"candidate:1 1 udp 2130706431 {IPAddress.Loopback} {((IPEndPoint)_socket.LocalEndPoint).Port} typ host",
                    sdpMid = _remoteMedia?.FirstOrDefault()?.Mid ?? "0",
                });
                connect = _iceChannel.NominatedEntry.RemoteCandidate != null;
            }
            _ = ReceiveAsync(_socket);
            onicegatheringstatechange?.Invoke(RTCIceGatheringState.gathering);
            onicecandidate?.Invoke(_iceChannel.NominatedEntry.LocalCandidate);
            onicegatheringstatechange?.Invoke(RTCIceGatheringState.complete);
            if (connect)
                Connect();
            return Task.CompletedTask;
        }

        /// <summary>The first usable remote candidate is taken as the nominated pair (no connectivity checks).</summary>
        public void addIceCandidate(RTCIceCandidateInit init)
        {
            var candidate = new RTCIceCandidate(init);
            if (candidate.EndPoint == null)
            {
                onicecandidateerror?.Invoke(candidate, "Only UDP candidates with an IP address are supported.");
                return;
            }
            bool connect;
            lock (_lock)
            {
                _iceChannel.NominatedEntry ??= new ChecklistEntry();
                // A second remote candidate is dropped without any event. SIPSorcery adds every
                // remote candidate to its checklist and nominates a pair only after connectivity
                // checks.
                if (_iceChannel.NominatedEntry.RemoteCandidate != null || connectionState == RTCPeerConnectionState.closed)
                    return;
                _iceChannel.NominatedEntry.RemoteCandidate = candidate;
                connect = _socket != null;
            }
            if (connect)
                Connect();
        }

        private void Connect()
        {
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.checking);
            connectionState = RTCPeerConnectionState.connecting;
            onconnectionstatechange?.Invoke(connectionState);
            _remoteEndPoint = _iceChannel.NominatedEntry.RemoteCandidate.EndPoint;
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.connected);
            connectionState = RTCPeerConnectionState.connected;
            onconnectionstatechange?.Invoke(connectionState);
        }

        public Task SendAudioAsync(uint durationRtpUnits, ReadOnlyMemory<byte> sample) => SendAsync(_audioTrack, durationRtpUnits, sample);

        public Task SendVideoAsync(uint durationRtpUnits, ReadOnlyMemory<byte> sample) => SendAsync(_videoTrack, durationRtpUnits, sample);

        private async Task SendAsync(MediaStreamTrack track, uint duration, ReadOnlyMemory<byte> sample)
        {
            IPEndPoint remote = _remoteEndPoint;
            if (track == null || track.PayloadType < 0 || remote == null || connectionState != RTCPeerConnectionState.connected)
                return;

            uint timestamp = track.Timestamp;
            track.Timestamp += duration;
            int header = _transportCcId > 0 ? 20 : 12;
            // Samples are cut into plain 1200-byte slices with no codec payload header. SIPSorcery
            // instead packetizes H.264 by NAL units with FU-A fragments and prefixes VP8 payloads
            // with a payload descriptor.
            for (int offset = 0; offset < sample.Length; offset += MaxPayload)
            {
                int length = Math.Min(MaxPayload, sample.Length - offset);
                byte[] packet = new byte[header + length];
                packet[0] = (byte)(_transportCcId > 0 ? 0x90 : 0x80);
                packet[1] = (byte)((offset + length == sample.Length ? 0x80 : 0) | track.PayloadType);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), track.SeqNum++);
                BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), timestamp);
                BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), track.Ssrc);
                ushort transportSeq = (ushort)Interlocked.Increment(ref _transportSeq);
                if (_transportCcId > 0)
                {
                    // One-byte header extension (RFC 8285) carrying the transport-wide sequence number.
                    BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(12), 0xBEDE0001);
                    packet[16] = (byte)(_transportCcId << 4 | 1);
                    BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(17), transportSeq);
                }
                sample.Slice(offset, length).CopyTo(packet.AsMemory(header));
                if (track == _videoTrack)
                    await VideoStream.PaceAsync(packet.Length).ConfigureAwait(false);
                VideoStream.TwccSentPackets.Record(transportSeq, Stopwatch.GetTimestamp());
                await _socket.SendToAsync(packet, SocketFlags.None, remote).ConfigureAwait(false);
            }
        }

        private async Task ReceiveAsync(Socket socket)
        {
            byte[] buffer = new byte[2048];
            try
            {
                while (true)
                {
                    // RTP arriving from the peer is read and discarded by the check below.
                    // SIPSorcery raises OnRtpPacketReceived for such packets.
                    SocketReceiveFromResult received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0)).ConfigureAwait(false);
                    // RTCP packet types sit in 192-223 of the second byte, apart from RTP's (RFC 5761).
                    if (received.ReceivedBytes < 8 || buffer[1] < 192 || buffer[1] > 223)
                        continue;
                    try
                    {
                        var report = new RTCPCompoundPacket(buffer.AsSpan(0, received.ReceivedBytes));
                        SDPMediaTypesEnum media = _audioTrack != null && report.Feedback?.MediaSSRC == _audioTrack.Ssrc ? SDPMediaTypesEnum.audio : SDPMediaTypesEnum.video;
                        OnReceiveReport?.Invoke((IPEndPoint)received.RemoteEndPoint, media, report);
                    }
                    catch (Exception)
                    {
                        // Not well-formed RTCP: dropped, as a real stack would.
                    }
                }
            }
            catch (Exception)
            {
                // The socket was closed.
            }
        }

        /// <summary>
        /// reason is ignored, and no RTCP BYE is sent before the socket closes. SIPSorcery's Close
        /// sends a BYE report carrying the reason.
        /// </summary>
        public void Close(string reason)
        {
            lock (_lock)
            {
                if (connectionState == RTCPeerConnectionState.closed)
                    return;
                connectionState = RTCPeerConnectionState.closed;
                _socket?.Dispose();
            }
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.closed);
            onconnectionstatechange?.Invoke(RTCPeerConnectionState.closed);
        }

        public void Dispose() => Close("disposed");
    }
}
