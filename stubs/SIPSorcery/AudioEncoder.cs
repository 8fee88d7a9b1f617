// Stand-in for SIPSorcery.Media.AudioEncoder (not served): encodes PCMU and PCMA (G.711) itself and
// OPUS through the Concentus package, behind the span-based IAudioEncoder that 002 calls.

using Concentus;
using Concentus.Enums;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media
{
    public class AudioEncoder : IAudioEncoder
    {
        private IOpusEncoder _opus;

        public AudioEncoder(params AudioFormat[] supportedFormats) => SupportedFormats = supportedFormats.ToList();

        public List<AudioFormat> SupportedFormats { get; }

        public int EncodeAudio(ReadOnlySpan<short> pcm, Span<byte> dest, AudioFormat format)
        {
            switch (format.Codec)
            {
                case AudioCodecsEnum.PCMU:
                case AudioCodecsEnum.PCMA:
                    for (int i = 0; i < pcm.Length; i++)
                        dest[i] = format.Codec == AudioCodecsEnum.PCMU ? MuLaw(pcm[i]) : ALaw(pcm[i]);
                    return pcm.Length;
                case AudioCodecsEnum.OPUS:
                    int channels = Math.Max(1, format.ChannelCount);
                    if (_opus == null || _opus.SampleRate != format.ClockRate || _opus.NumChannels != channels)
                    {
                        _opus?.Dispose();
                        _opus = OpusCodecFactory.CreateEncoder(format.ClockRate, channels, OpusApplication.OPUS_APPLICATION_VOIP);
                    }
                    return _opus.Encode(pcm, pcm.Length / channels, dest, dest.Length);
                // G722 and G729 land here and throw in this stub, whereas SIPSorcery's
                // AudioEncoder encodes G722 itself.
                default:
                    throw new NotSupportedException($"Audio format {format.FormatName} cannot be encoded.");
            }
        }

        /// <summary>G.711 mu-law: bias, find the segment (exponent), keep 4 mantissa bits, invert.</summary>
        private static byte MuLaw(short sample)
        {
            int s = sample;
            int sign = s < 0 ? 0x80 : 0;
            s = Math.Min(Math.Abs(s), 32635) + 0x84;
            int exponent = 7;
            for (int mask = 0x4000; (s & mask) == 0 && exponent > 0; mask >>= 1)
                exponent--;
            return (byte)~(sign | (exponent << 4) | ((s >> (exponent + 3)) & 0x0F));
        }

        /// <summary>G.711 A-law on the 13-bit magnitude, even bits inverted (0x55).</summary>
        private static byte ALaw(short sample)
        {
            int s = sample >> 3;
            int mask = 0xD5;
            if (s < 0)
            {
                mask = 0x55;
                s = -s - 1;
            }
            int segment = 0;
            while (segment < 8 && s > (0x20 << segment) - 1)
                segment++;
            if (segment == 8)
                return (byte)(0x7F ^ mask);
            int value = (segment << 4) | ((segment < 2 ? s >> 1 : s >> segment) & 0x0F);
            return (byte)(value ^ mask);
        }

        public void Dispose()
        {
            _opus?.Dispose();
            _opus = null;
        }
    }
}
