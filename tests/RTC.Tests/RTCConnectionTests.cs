/*
 * Drives RTCConnection through negotiation, media and teardown against a loopback UDP socket that
 * acts as the remote peer. Each test instance subscribes to the static logger and wires the
 * connection's callbacks into queues and flags: gathered candidates, ICE states, the SDP answer,
 * closing and gathering complete. ConnectAsync answers Offer and then adds the socket as the
 * remote host candidate. After that, RTP arrives at _remote, and RTCP sent from it reaches the
 * connection's port, read from its gathered candidate. Dispose unsubscribes the logger so a later
 * test's messages stay out of this queue.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using FFmpeg.AutoGen;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using Xunit;

namespace RTC.Tests;

// RTCConnection.Logger is static: the tests that read it stay in this one class, run one after another.
// A UDP socket on 127.0.0.1 plays the remote peer: it takes the RTP and sends RTCP back.
public class RTCConnectionTests : IDisposable
{
    /// <summary>
    /// Audio offers only PCMU as type 0. Video offers H264 as type 102 with packetization-mode 1
    /// and as type 106 with mode 0, plus the transport-wide congestion control header extension as
    /// id 5.
    /// </summary>
    private const string Offer =
        "v=0\r\no=- 1 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\na=group:BUNDLE 0 1\r\n" +
        "m=audio 9 UDP/TLS/RTP/SAVPF 0\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\na=recvonly\r\na=rtpmap:0 PCMU/8000\r\n" +
        "m=video 9 UDP/TLS/RTP/SAVPF 102 106\r\nc=IN IP4 0.0.0.0\r\na=mid:1\r\na=recvonly\r\n" +
        "a=extmap:5 http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01\r\n" +
        "a=rtpmap:102 H264/90000\r\na=fmtp:102 packetization-mode=1;profile-level-id=42001f\r\n" +
        "a=rtpmap:106 H264/90000\r\na=fmtp:106 packetization-mode=0;profile-level-id=42001f\r\n";

    private readonly ConcurrentQueue<string> _log = new();
    private readonly ConcurrentQueue<string> _candidates = new();
    private readonly ConcurrentQueue<uint> _iceStates = new();
    private readonly UdpClient _remote = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly RTCConnection _connection;
    private readonly RTCPeerConnection _pc;
    private string? _answer;
    private bool _iceComplete;
    private bool _closed;

    public RTCConnectionTests()
    {
        RTCConnection.Logger += Log;
        _connection = new RTCConnection(new RTCConnectionCallbacks(null!, null!,
            (mid, index, candidate) => _candidates.Enqueue(candidate), _iceStates.Enqueue,
            sdp => _answer = sdp, () => _closed = true, (sender, e) => _iceComplete = true));
        _pc = _connection.CreatePeerConnection(false, "", 20);
    }

    public void Dispose()
    {
        _connection.Dispose();
        _remote.Dispose();
        RTCConnection.Logger -= Log;
    }

    private void Log(string level, string message) => _log.Enqueue($"{level}: {message}");

    private IPEndPoint Local => new(IPAddress.Loopback, int.Parse(_candidates.Single().Split(' ')[5]));

    private async Task ConnectAsync()
    {
        await _connection.OnOfferRequest(Offer, "42e01f");
        _connection.AddIceCandidate("0", 0, $"candidate:1 1 udp 2130706431 127.0.0.1 {((IPEndPoint)_remote.Client.LocalEndPoint!).Port} typ host");
    }

    private async Task<byte[]> ReceiveRtpAsync()
    {
        using var timeout = new CancellationTokenSource(5000);
        // A packet that does not arrive within 5 s cancels the receive and fails the test.
        return (await _remote.ReceiveAsync(timeout.Token)).Buffer;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 100 times 50 ms and returns without failing, so the assertion that follows
        // catches a timeout.
        for (int i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
    }

    private unsafe void PushFrame()
    {
        // One 64×64 BGRA frame of zeros, at 4 bytes per pixel with a 256-byte stride.
        byte[] frame = new byte[64 * 64 * 4];
        fixed (byte* p = frame)
            _connection.PushFrame((nint)p, new Size(64, 64), 64 * 4, false, AVPixelFormat.AV_PIX_FMT_BGRA, false);
    }

    [Theory]
    [InlineData("64001f", "profile-level-id=64001f", 3600)]
    [InlineData(null, "profile-level-id=42e028", 8192)]
    public async Task OfferIsAnsweredWithTheSharedFormatsAndTheHostCandidateGathered(string? targetProfile, string fmtp, int macroblocks)
    {
        await _connection.OnOfferRequest(Offer, targetProfile!);

        Assert.NotNull(_answer);
        Assert.Contains("m=audio 9 UDP/TLS/RTP/SAVPF 0\r\n", _answer);
        Assert.Contains("m=video 9 UDP/TLS/RTP/SAVPF 102\r\n", _answer); // 106's packetization-mode 0 is not shared
        Assert.Contains($"a=fmtp:102 packetization-mode=1;{fmtp}\r\n", _answer);
        Assert.Contains("a=extmap:5 http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01", _answer);
        // Target 64001f keeps level 3.1 (3600 macroblocks); without a target the answer uses
        // 42e028, level 4.0 (8192).
        Assert.Equal(macroblocks, _connection.MaxMacroBlocks);
        Assert.True(_connection.IsNegotiatedH264);
        Assert.Matches("^candidate:1 1 udp \\d+ 127.0.0.1 \\d+ typ host$", _candidates.Single());
        Assert.True(_iceComplete);
    }

    [Theory]
    [InlineData("")]
    [InlineData("oversized")]
    [InlineData("not an SDP offer")]
    [InlineData("v=0\r\no=- 1 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=audio 9 UDP/TLS/RTP/SAVPF 96\r\na=mid:0\r\na=rtpmap:96 G726-32/8000\r\n"
                + "m=video 9 UDP/TLS/RTP/SAVPF 45\r\na=mid:1\r\na=rtpmap:45 AV1/90000\r\n")]
    public async Task RefusedOfferClosesTheConnectionWithoutAnswer(string offer)
    {
        // The oversized case appends about a million characters of filler to a valid offer; the
        // last case offers only G726 audio and AV1 video.
        await _connection.OnOfferRequest(offer == "oversized" ? Offer + new string('x', 1 << 20) : offer, null!);

        Assert.Null(_answer);
        Assert.True(_closed);
        Assert.Empty(_candidates);
    }

    [Fact]
    public async Task RemoteCandidateConnectsAndAudioGoesOutInTwentyMsFramesDuckedOnRequest()
    {
        await ConnectAsync();
        // Exactly these two states must arrive, in this order.
        Assert.Equal(new[] { (uint)RTCIceConnectionState.checking, (uint)RTCIceConnectionState.connected }, _iceStates);

        var format = new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU);
        byte[] tone = new byte[1], ducked = new byte[1];
        // Encoding a single sample yields the PCMU byte that every sample of a steady 8000 frame,
        // or of a ducked 2000 frame, must become.
        new AudioEncoder(format).EncodeAudio([8000], tone, format);
        new AudioEncoder(format).EncodeAudio([2000], ducked, format);
        // 320 bytes are 160 samples of 16 bits, which is 20 ms at 8 kHz.
        byte[] samples = new byte[320];
        for (int i = 0; i < samples.Length; i += 2)
            BitConverter.TryWriteBytes(samples.AsSpan(i), (short)8000);

        // Silence flows from the start; the pushed frame follows it, a timestamp of 160 (20 ms) later.
        foreach (var (duckMs, expected) in new[] { (0, tone[0]), (5000, ducked[0]) })
        {
            byte[] packet, previous = await ReceiveRtpAsync();
            if (duckMs > 0)
                _connection.DuckAudioDownlink(duckMs);
            _connection.AddAudioSamples(samples);
            // Payloads ending in 0xFF are the silence frames; they are skipped, and the last one
            // is kept for the timestamp check.
            while ((packet = await ReceiveRtpAsync())[^1] == 0xFF)
                previous = packet;
            Assert.Equal(0, packet[1] & 0x7F);
            // The 12-byte RTP header plus 8 bytes of header extension come first, then 160
            // one-byte PCMU samples.
            Assert.Equal(20 + 160, packet.Length);
            Assert.All(packet[20..], b => Assert.Equal(expected, b));
            Assert.Equal(160u, BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(4)) - BinaryPrimitives.ReadUInt32BigEndian(previous.AsSpan(4)));
        }
    }

    [Fact]
    public async Task PushedFramesReachTheEncoderWhichFailsSoftlyWithoutFFmpeg71()
    {
        await ConnectAsync();

        for (int i = 0; i < 3; i++)
            PushFrame();

        // Three frames bring one error line: the failure is logged once, not once per frame.
        Assert.Single(_log, line => line.StartsWith("error: Video encoder: FFmpeg could not be loaded"));
    }

    [Fact]
    public async Task TransportWideFeedbackForWhatWasSentRaisesThePacingRate()
    {
        await ConnectAsync();

        // Audio packets carry transport-wide sequence numbers too: the remote peer acknowledges them
        // five at a time, arriving as they were sent. Frames keep coming, and with them (after a second)
        // the encoder statistics that start the bitrate controller.
        long origin = 0;
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (_pc.VideoStream.VideoPacingRate == 0 && DateTime.UtcNow < deadline)
        {
            PushFrame();
            var seqs = new List<ushort>();
            while (seqs.Count < 5)
            {
                byte[] packet = await ReceiveRtpAsync();
                // Byte 16 follows the 12-byte header and the 4-byte extension header; 0x51 is id 5
                // with a 2-byte value, read next as the sequence number.
                Assert.Equal(0x51, packet[16]); // header extension id 5, as the offer maps it
                seqs.Add(BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(17)));
            }
            var arrival = new int[seqs.Count]; // in 250 us units since the first packet sent
            for (int i = 0; i < seqs.Count; i++)
            {
                long sent = 0;
                Assert.True(_pc.VideoStream.TwccSentPackets.TryGetSendTime(seqs[i], ref sent));
                origin = origin == 0 ? sent : origin;
                // Send times are Stopwatch ticks; multiplying by 4000 and dividing by the
                // frequency gives 250 us units, counted from the first packet of the whole test.
                arrival[i] = (int)((sent - origin) * 4000 / Stopwatch.Frequency);
            }
            int referenceTime = arrival[0] / 256;
            // The reference time is in 64 ms steps of 256 units: arrival 600 gives reference 2 and
            // a first delta of 600 − 512 = 88, and each later delta is the gap to the previous
            // packet.
            int?[] deltas = arrival.Select((a, i) => (int?)(i == 0 ? a - referenceTime * 256 : a - arrival[i - 1])).ToArray();
            await _remote.SendAsync(Rtcp.TwccFeedback(seqs[0], referenceTime, deltas), Local);
            // Gives the connection time to act on the report before the loop checks the pacing
            // rate again.
            await Task.Delay(200);
        }

        // 64x64 at 20 fps starts at 65 kbps; a clean network raises it.
        Assert.True(_pc.VideoStream.VideoPacingRate > 65_000, $"pacing rate {_pc.VideoStream.VideoPacingRate}");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PictureLossOrFullIntraRequestForcesOneKeyFramePerTwoSeconds(bool pli)
    {
        await ConnectAsync();

        for (int i = 0; i < 3; i++)
            await _remote.SendAsync(pli ? Rtcp.Pli() : Rtcp.Fir(), Local);
        // Waits for the first key frame log line, then 200 ms more so that any later request would
        // have been logged too.
        await WaitUntil(() => _log.Contains("debug: Key frame requested."));
        await Task.Delay(200);

        Assert.Single(_log, line => line == "debug: Key frame requested.");
    }

    [Fact]
    public async Task StopClosesAndDisposeReleasesTheSocket()
    {
        await ConnectAsync();
        IPEndPoint local = Local;

        _connection.Stop("test over");
        _connection.Dispose();

        Assert.True(_closed);
        Assert.Equal((uint)RTCIceConnectionState.closed, _iceStates.Last());
        // Binding the same endpoint again succeeds only if Dispose closed the connection's socket,
        // and pushing audio samples after that must not throw.
        using var rebound = new UdpClient(local);
        _connection.AddAudioSamples(new byte[320]);
    }
}
