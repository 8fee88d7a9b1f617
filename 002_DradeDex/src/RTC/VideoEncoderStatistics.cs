using System;
using SIPSorceryMedia.Abstractions;

namespace RTC
{
    /// <summary>
    /// What the video source is encoding, raised once a second for the bitrate controller.
    /// </summary>
    public class VideoEncoderStatistics : EventArgs
    {
        /// <summary>
        /// Values are stored as given. Nothing is checked, so a zero or negative size or rate
        /// passes through to the controller.
        /// </summary>
        public VideoEncoderStatistics(int width, int height, int fps, VideoCodecsEnum codec, int encoderMaxBitrate)
        {
            Width = width;
            Height = height;
            FPS = fps;
            Codec = codec;
            EncoderMaxBitrate = encoderMaxBitrate;
        }

        public int Width { get; }

        public int Height { get; }

        public int FPS { get; }

        public VideoCodecsEnum Codec { get; }

        /// <summary>The encoder's bitrate ceiling in bps; 0 when unknown.</summary>
        public int EncoderMaxBitrate { get; }
    }
}
