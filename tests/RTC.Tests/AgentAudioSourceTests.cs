using SIPSorceryMedia.Abstractions;
using Xunit;

namespace RTC.Tests;

public class AgentAudioSourceTests
{
    // Keeps the PCM each encode is handed.
    private sealed class RecordingEncoder : IAudioEncoder
    {
        public readonly List<short[]> Frames = new();

        public List<AudioFormat> SupportedFormats { get; } = new();

        /// <summary>
        /// Returns 1 as the encoded length; the test only looks at the PCM it was given.
        /// </summary>
        public int EncodeAudio(ReadOnlySpan<short> pcm, Span<byte> dest, AudioFormat format)
        {
            // The source encodes on its own thread while the test reads Frames, so both sides
            // lock.
            lock (Frames)
                Frames.Add(pcm.ToArray());
            return 1;
        }

        public void Dispose()
        {
        }
    }

    // One 20 ms frame of 8 kHz mono (a ramp: sample i is i * 100) goes in; pairs of (index, value) are checked on what the encoder gets.
    [Theory]
    [InlineData("PCMU", 8000, 1, 160, new[] { 1, 100, 159, 15900 })]
    [InlineData("G722", 16000, 1, 160, new[] { 1, 100, 159, 15900 })] // G722 is fed at 8 kHz whatever its clock
    [InlineData("L16", 16000, 1, 320, new[] { 1, 50, 2, 100, 318, 15900, 319, 15900 })]
    [InlineData("OPUS", 48000, 2, 1920, new[] { 6, 50, 7, 50, 12, 100, 13, 100, 1919, 15900 })]
    public async Task PcmIsPreparedForTheSelectedFormat(string codec, int clockRate, int channels, int length, int[] expected)
    {
        var encoder = new RecordingEncoder();
        using var source = new AgentAudioSource(encoder);
        source.SetAudioSourceFormat(new AudioFormat(96, codec, clockRate, channels, null!));
        source.OnAudioSourceEncodedSample += (duration, sample) => Task.CompletedTask;
        // 320 bytes are 160 16-bit samples, which is 20 ms at 8 kHz. L16 at 16 kHz doubles the
        // count and fills between samples, so index 1 gets 50. OPUS at 48 kHz stereo gives 960 × 2
        // = 1920, and each output sample is written to both channels.
        byte[] pcm = new byte[320];
        for (int i = 0; i < 160; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(i * 100));

        // The frame goes in before StartAudio, so it is the first frame the encoder receives.
        source.PushFrame(pcm);
        await source.StartAudio();
        // The test polls for at most 100 × 20 ms = 2 s; if nothing arrives, Frames[0] below
        // throws.
        for (int i = 0; i < 100 && encoder.Frames.Count == 0; i++)
            await Task.Delay(20);

        short[] frame;
        lock (encoder.Frames)
            frame = encoder.Frames[0];
        Assert.Equal(length, frame.Length);
        for (int i = 0; i < expected.Length; i += 2)
            Assert.Equal(expected[i + 1], frame[expected[i]]);
    }
}
