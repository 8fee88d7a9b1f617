// Drives RTCConnection as the product's native code does: the SDP offer shipped beside this file in,
// the answer and the local ICE candidate out; then a remote candidate in (a UDP socket of this program
// stands in for the browser), audio and one video frame pushed, a picture loss indication sent back,
// and Stop.
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using FFmpeg.AutoGen;
using RTC;

RTCConnection.Logger += (level, message) => Console.WriteLine($"[{level}] {message}");
int localPort = 0;
var callbacks = new RTCConnectionCallbacks(
    OnDataMessage: (label, text) => Console.WriteLine($"data channel {label}: {text}"),
    OnBinaryMessage: (label, data) => Console.WriteLine($"data channel {label}: {data.Length} bytes"),
    OnIceCandidate: (mid, index, candidate) =>
    {
        Console.WriteLine($"local candidate (mid {mid}, index {index}): {candidate}");
        localPort = int.Parse(candidate.Split(' ')[5]);
    },
    OnIceConnectionChange: state => Console.WriteLine($"ICE connection state: {state}"),
    OnSuccessAnswer: sdp => Console.WriteLine($"answer:\n{sdp}"),
    OnClosed: () => Console.WriteLine("closed"),
    OnIceComplete: (sender, e) => Console.WriteLine("ICE gathering complete"));

using var connection = new RTCConnection(callbacks);
connection.CreatePeerConnection(false, "", 20);
await connection.OnOfferRequest(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "offer.sdp")), "42e01f");

// The remote peer: a UDP socket on the loopback interface.
using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
connection.AddIceCandidate("0", 0, $"candidate:1 1 udp 2130706431 127.0.0.1 {((IPEndPoint)peer.Client.LocalEndPoint).Port} typ host");

// Half a second of a 400 Hz tone: 8 kHz mono 16-bit PCM, as the product hands it over.
byte[] pcm = new byte[8000];
for (int i = 0; i < pcm.Length / 2; i++)
    BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 400 * i / 8000)));
connection.AddAudioSamples(pcm);

// One grey 320x240 BGRA frame (without FFmpeg 7.1 libraries the encoder logs once and sends nothing).
byte[] frame = new byte[320 * 240 * 4];
Array.Fill(frame, (byte)128);
unsafe
{
    fixed (byte* p = frame)
        connection.PushFrame((nint)p, new Size(320, 240), 320 * 4, false, AVPixelFormat.AV_PIX_FMT_BGRA, false);
}

// Count the RTP packets that arrive in one second.
int packets = 0;
using (var oneSecond = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
{
    try
    {
        while (true)
        {
            await peer.ReceiveAsync(oneSecond.Token);
            packets++;
        }
    }
    catch (OperationCanceledException)
    {
    }
}
Console.WriteLine($"RTP packets received in one second: {packets}");

// A picture loss indication (RTCP PSFB, FMT 1) asks for a key frame.
await peer.SendAsync(new byte[] { 0x81, 206, 0, 2, 0, 0, 0, 1, 0, 0, 0, 0 }, new IPEndPoint(IPAddress.Loopback, localPort));
await Task.Delay(200);
connection.Stop("example done");
