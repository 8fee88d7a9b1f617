/*
 * Maps a SIPSorcery video codec value to the matching FFmpeg codec ID, or null when no mapping is
 * given here.
 */
using FFmpeg.AutoGen;
using SIPSorceryMedia.Abstractions;

namespace RTC
{
    public static class FFmpegConvert
    {
        /// <summary>
        /// Converts SIPSorcery video codec to FFmpeg AVCodecID
        /// </summary>
        public static AVCodecID? GetAVCodecID(VideoCodecsEnum videoCodec)
        {
            // Stays null for any codec other than VP8, VP9 and H264, so callers must check
            // HasValue before using it.
            AVCodecID? codecId = null;

            switch (videoCodec)
            {
                case VideoCodecsEnum.VP8:
                    codecId = AVCodecID.AV_CODEC_ID_VP8;
                    break;
                case VideoCodecsEnum.VP9:
                    codecId = AVCodecID.AV_CODEC_ID_VP9;
                    break;
                case VideoCodecsEnum.H264:
                    codecId = AVCodecID.AV_CODEC_ID_H264;
                    break;
            }

            return codecId;
        }
    }
}
