// Stand-in for SIPSorceryMedia.Abstractions and SIPSorcery.Sys (not served): the media format types,
// the format manager and the encoder contract that 002 calls, in the shapes its callers need
// (awaited EncodedSampleDelegate, IDisposable IAudioEncoder with a span-based EncodeAudio).

namespace SIPSorcery.Sys
{
    /// <summary>A range of local ports to bind to; 002 only passes null (any port).</summary>
    public class PortRange
    {
    }
}

namespace SIPSorceryMedia.Abstractions
{
    public enum VideoCodecsEnum { VP8, H264, VP9, H265, AV1 }

    public enum AudioCodecsEnum { PCMU, PCMA, G722, G729, OPUS, Unknown }

    public enum AudioSamplingRatesEnum { Rate8KHz = 8000, Rate16KHz = 16000, Rate48KHz = 48000 }

    /// <summary>The static RTP payload types (RFC 3551).</summary>
    public enum SDPWellKnownMediaFormatsEnum { PCMU = 0, PCMA = 8, G722 = 9, G729 = 18 }

    public delegate Task EncodedSampleDelegate(uint durationRtpUnits, ReadOnlyMemory<byte> sample);

    public delegate void SourceErrorDelegate(string errorMessage);

    public struct AudioFormat
    {
        public int FormatID;
        public string FormatName;
        /// <summary>The sample rate the codec works at.</summary>
        public int ClockRate;
        public int ChannelCount;
        public string Parameters;

        public AudioFormat(int formatID, string formatName, int clockRate, int channelCount, string parameters)
        {
            FormatID = formatID;
            FormatName = formatName;
            ClockRate = clockRate;
            ChannelCount = channelCount;
            Parameters = parameters;
        }

        public AudioFormat(SDPWellKnownMediaFormatsEnum knownFormat)
            : this((int)knownFormat, knownFormat.ToString(), knownFormat == SDPWellKnownMediaFormatsEnum.G722 ? 16000 : 8000, 1, null)
        {
        }

        public AudioCodecsEnum Codec => Enum.TryParse(FormatName, true, out AudioCodecsEnum codec) ? codec : AudioCodecsEnum.Unknown;

        /// <summary>The RTP timestamp clock: G722 keeps 8 kHz for historic reasons (RFC 3551 4.5.2).</summary>
        public int RtpClockRate => Codec == AudioCodecsEnum.G722 ? 8000 : ClockRate;

        public bool IsEmpty() => FormatName == null;
    }

    public struct VideoFormat
    {
        public VideoCodecsEnum Codec;
        public int FormatID;
        public int ClockRate;
        /// <summary>The SDP fmtp parameters, e.g. packetization-mode=1;profile-level-id=42e01f.</summary>
        public string Parameters;
        private bool _set;

        public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate = 90000, string parameters = null)
        {
            Codec = codec;
            FormatID = formatID;
            ClockRate = clockRate;
            Parameters = parameters;
            _set = true;
        }

        public string FormatName => Codec.ToString();

        public bool IsEmpty() => !_set;
    }

    public class MediaFormatManager<T>
    {
        private readonly List<T> _formats;

        public MediaFormatManager(List<T> formats) => _formats = formats;

        public T SelectedFormat { get; private set; }

        public List<T> GetSourceFormats() => _formats;

        public void SetSelectedFormat(T format) => SelectedFormat = format;
    }

    public interface IAudioEncoder : IDisposable
    {
        List<AudioFormat> SupportedFormats { get; }

        /// <summary>Encodes one frame of PCM into dest and returns the encoded length.</summary>
        int EncodeAudio(ReadOnlySpan<short> pcm, Span<byte> dest, AudioFormat format);
    }
}
