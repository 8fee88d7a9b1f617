/*
 * Checks how FormatHelpers reads the H.264 fmtp line, and its bitrate arithmetic as seen in the
 * AVCodecContext fields it fills.
 */
using FFmpeg.AutoGen;
using Xunit;

namespace RTC.Tests;

public class FormatHelpersTests
{
    /// <summary>
    /// The last two hex digits are the level times ten: 1f is 31 (3.1), 28 is 40 (4.0), 0a is 10
    /// (1.0). The macroblock count is that level's maximum frame size.
    /// </summary>
    [Theory]
    [InlineData("packetization-mode=1;profile-level-id=42e01f", "baseline", "3.1", 3600)]
    [InlineData("profile-level-id=4d0028;packetization-mode=1", "main", "4.0", 8192)]
    [InlineData("Profile-Level-Id=640033", "high", "5.1", 36864)]
    [InlineData("profile-level-id=58000a", "extended", "1.0", 99)]
    [InlineData("profile-level-id=f4003e", "baseline", "6.2", 139264)]
    [InlineData("profile-level-id=42e0ff", "baseline", "3.1", 3600)]
    [InlineData("profile-level-id=42e0", "baseline", "3.1", 3600)]
    [InlineData(null, "baseline", "3.1", 3600)]
    public void ProfileLevelAndMacroblocksComeFromProfileLevelId(string? fmtp, string profile, string level, int macroblocks)
    {
        // An unreadable level byte (ff), a too-short id or no fmtp at all fall back to baseline
        // 3.1 with 3600 macroblocks, and the key matches regardless of case.
        var helper = new FormatHelpers(fmtp!);

        Assert.Equal(profile, helper.H264Profile);
        Assert.Equal(level, helper.H264Level);
        Assert.Equal(macroblocks, helper.MaxH264Macroblocks);
    }

    /// <summary>
    /// The boundary is exact: one pixel over 640x360 moves to the next range.
    /// </summary>
    [Theory]
    [InlineData(640 * 360, false, 400_000, 1_000_000)]
    [InlineData(640 * 360 + 1, false, 800_000, 1_500_000)]
    [InlineData(1280 * 720, false, 1_200_000, 2_500_000)]
    [InlineData(1920 * 1080, false, 2_000_000, 4_000_000)]
    [InlineData(1920 * 1080, true, 2_000_000, 6_000_000)]
    [InlineData(2560 * 1440, true, 2_000_000, 8_000_000)]
    [InlineData(3840 * 2160, true, 3_000_000, 12_000_000)]
    [InlineData(3840 * 2160, false, 3_000_000, 4_000_000)]
    public void BitrateRangeFollowsTheFrameSize(long pixels, bool isLocal, long min, long max)
    {
        // A local connection raises only the maximum; the minimum depends on size alone.
        Assert.Equal((min, max), FormatHelpers.GetBitrateRange(pixels, isLocal));
    }

    // target = pixels * bpp * fps, clamped to the size's range; fps is num/den, or num when den is 0.
    [Theory]
    [InlineData(1280, 720, 25, 1, 0.08, 1_843_200)]
    [InlineData(1280, 720, 50, 2, 0.08, 1_843_200)]
    [InlineData(1280, 720, 25, 0, 0.08, 1_843_200)]
    [InlineData(1280, 720, 30, 1, 0.1, 2_500_000)]
    [InlineData(640, 360, 15, 1, 0.01, 400_000)]
    public unsafe void SetBitrateParametersClampsAndDerivesTheRateControl(int width, int height, int num, int den, double bpp, long bitrate)
    {
        // Worked cases: 1280 × 720 × 0.08 × 25 = 1,843,200 lies inside the 720p range; 30 fps at
        // 0.1 gives 2,764,800, clamped to 2,500,000; 640 × 360 × 0.01 × 15 = 34,560 is raised to
        // 400,000.
        var ctx = new AVCodecContext { width = width, height = height, framerate = new AVRational { num = num, den = den } };

        new FormatHelpers("").SetBitrateParameters(&ctx, bpp, 1.0, false);

        Assert.Equal(bitrate, ctx.bit_rate);
        Assert.Equal((long)(bitrate * 0.75), ctx.rc_min_rate);
        Assert.Equal((long)(bitrate * 1.2), ctx.rc_max_rate);
        Assert.Equal((int)(bitrate / 5), ctx.rc_buffer_size);
        Assert.Equal((int)(bitrate * 0.15), ctx.bit_rate_tolerance);
    }
}
