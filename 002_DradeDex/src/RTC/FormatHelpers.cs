namespace RTC;
using FFmpeg.AutoGen;
using System;
using System.Collections.Generic;

/// <summary>
/// Manages format negotiation parameters and encoder settings
/// for WebRTC video streaming using FFmpeg's H.264 encoders
/// </summary>
public class FormatHelpers
{
    private Dictionary<string, string> _parameters;

    /// <summary>
    /// Initialize format helpers with WebRTC negotiation parameters
    /// </summary>
    /// <param name="parameters">SDP format parameters string from negotiation</param>
    public FormatHelpers(string parameters)
    {
        _parameters = ParseWebRtcParameters(parameters);
    }

    /// <summary>
    /// Gets the allowed bitrate range for a video frame size
    /// </summary>
    /// <param name="pixelsPerFrame">Number of pixels in one frame</param>
    /// <param name="isLocal">Whether stream is local or network-bound</param>
    /// <returns>tuple with min and max bps values</returns>
    public static (long minBitrate, long maxBitrate) GetBitrateRange(long pixelsPerFrame, bool isLocal)
    {
        // Tier boundaries adjusted for streaming use cases
        // <= 230,400px (480p) - Low latency mobile/web
        if (pixelsPerFrame <= 230_400)
            return (400_000, 1_000_000);

        // <= 409,920px (720x576) - Standard definition streaming
        if (pixelsPerFrame <= 409_920)
            return (800_000, 1_500_000);

        // <= 921,600px (720p) - HD streaming
        if (pixelsPerFrame <= 921_600)
            return (1_200_000, 2_500_000);

        // <= 2,073,600px (1080p) - Full HD streaming
        if (pixelsPerFrame <= 2_073_600)
            return (2_000_000, isLocal ? 6_000_000 : 4_000_000);

        // <= 3,686,400px (1440p) - 2.5K streaming
        if (pixelsPerFrame <= 3_686_400)
            return (2_000_000, isLocal ? 8_000_000 : 4_000_000);

        // > 3,686,400px (4K+) - Ultra HD streaming
        return (3_000_000, isLocal ? 12_000_000 : 4_000_000);
    }

    /// <summary>
    /// Sets encoder bitrate parameters based on video resolution and quality target
    /// </summary>
    /// <param name="ctx">FFmpeg codec context</param>
    /// <param name="baseBpp">Base bits per pixel for quality level</param>
    /// <param name="complexityFactor">Scene complexity multiplier</param>
    /// <param name="isLocal">Whether stream is local or network-bound</param>
    public unsafe void SetBitrateParameters(AVCodecContext* ctx, double baseBpp, double complexityFactor, bool isLocal)
    {
        double bitsPerPixel = baseBpp * complexityFactor;
        long pixelsPerFrame = (long)ctx->width * ctx->height;
        // A zero denominator would divide by zero, so the numerator alone is used as the frame
        // rate.
        double fps = ctx->framerate.den != 0 ?
            (double)ctx->framerate.num / ctx->framerate.den :
            ctx->framerate.num;

        // Example: 1280x720 is 921,600 pixels. With 0.1 bpp, factor 1.0 and 30 fps that gives
        // 2,764,800, which the clamp below cuts to 2,500,000.
        long targetBitrate = (long)(pixelsPerFrame * bitsPerPixel * fps);

        // Add safety limits based on video size
        var (minBitrate, maxBitrate) = GetBitrateRange(pixelsPerFrame, isLocal);
        // isLocal only changes the ceiling above 921,600 pixels. Network-bound streams there are
        // capped at 4,000,000.
        targetBitrate = Math.Clamp(targetBitrate, minBitrate, maxBitrate);

        // Low-latency VBR settings
        long minRate = (long)(targetBitrate * 0.75);   // Tighter minimum
        // For a 2,500,000 target this gives a 1,875,000 minimum and a 3,000,000 maximum. The
        // maximum can exceed the tier ceiling.
        long maxRate = (long)(targetBitrate * 1.2);    // Controlled maximum
        // One fifth of a second at the target rate, 500,000 bits for the example above.
        long bufferSize = targetBitrate / 5;           // Smaller buffer

        // Core bitrate settings
        ctx->bit_rate = targetBitrate;
        ctx->rc_min_rate = minRate;
        ctx->rc_max_rate = maxRate;
        // The clamp keeps the target at or below 12,000,000, so this and the tolerance fit in int.
        ctx->rc_buffer_size = (int)bufferSize;
        ctx->bit_rate_tolerance = (int)(targetBitrate * 0.15);
    }
    /// <summary>
    /// Gets the current H.264 profile setting
    /// </summary>
    public string H264Profile
    {
        get
        {
            string profileHex = "";

            // The value must be exactly six characters. Otherwise the empty string falls through
            // to the baseline default. The first two characters are the profile byte.
            if (_parameters.TryGetValue("profile-level-id", out string profileLevelId)
                && profileLevelId.Length == 6)
            {
                profileHex = profileLevelId.Substring(0, 2);
            }

            return GetH264Profile(profileHex);
        }
    }

    /// <summary>
    /// Gets the maximum allowed H.264 macroblocks for the current level
    /// </summary>
    public int MaxH264Macroblocks
    {
        // H264Level only returns keys listed here or "3.1", so the fallback arm is not reached
        // through it.
        get
        {
            // Map H.264 levels to max macroblocks per frame
            return H264Level switch
            {
                "1.0" => 99,
                "1.1" => 396,
                "1.2" => 396,
                "1.3" => 396,
                "2.0" => 396,
                "2.1" => 792,
                "2.2" => 1620,
                "3.0" => 1620,
                "3.1" => 3600,
                "3.2" => 5120,
                "4.0" => 8192,
                "4.1" => 8192,
                "4.2" => 8704,
                "5.0" => 22080,
                "5.1" => 36864,
                "5.2" => 36864,
                "6.0" => 139264,
                "6.1" => 139264,
                "6.2" => 139264,
                _ => 3600 // Default to level 3.1 capabilities
            };
        }
    }

    /// <summary>
    /// Gets the current H.264 level setting
    /// </summary>
    public string H264Level
    {
        get
        {
            // Extract level from profile-level-id (last 2 chars of 6-char hex)
            if (_parameters.TryGetValue("profile-level-id", out string profileLevelId)
                && profileLevelId.Length == 6)
            {
                // The middle two characters are skipped.
                return GetH264Level(profileLevelId.Substring(4, 2));
            }

            return "3.1"; // Default to level 3.1
        }
    }

    /// <summary>
    /// Splits on ';', then on the first '=' only, so values may contain '='. Keys are trimmed and
    /// lowercased, a repeated key keeps its last value, and pieces without '=' are dropped. Null or
    /// empty input gives an empty dictionary.
    /// </summary>
    private Dictionary<string, string> ParseWebRtcParameters(string input)
    {
        var parms = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(input))
            return parms;

        var pairs = input.Split(';');
        foreach (var pair in pairs)
        {
            var keyValue = pair.Split('=', 2);
            if (keyValue.Length == 2)
                parms[keyValue[0].Trim().ToLowerInvariant()] = keyValue[1].Trim();
        }

        return parms;
    }

    private string GetH264Profile(string profileHex)
    {
        // Convert profile-level-id hex values to standard H.264 profile names
        profileHex = profileHex.ToUpperInvariant();

        return profileHex switch
        {
            "42" => "baseline",    // Constrained Baseline
            "4D" => "main",        // Main
            "58" => "extended",    // Extended
            "64" => "high",        // High
            _ => "baseline"        // Default to baseline for maximum compatibility
        };
    }

    private string GetH264Level(string levelHex)
    {
        // Convert profile-level-id level values to standard H.264 level numbers
        levelHex = levelHex.ToUpperInvariant();

        return levelHex switch
        {
            "0A" => "1.0",
            "0B" => "1.1",
            "0C" => "1.2",
            "0D" => "1.3",
            "14" => "2.0",
            "15" => "2.1",
            "16" => "2.2",
            "1E" => "3.0",
            "1F" => "3.1",  // Common level for web viewing
            "20" => "3.2",
            "28" => "4.0",
            "29" => "4.1",
            "2A" => "4.2",
            "32" => "5.0",
            "33" => "5.1",
            "34" => "5.2",
            "3C" => "6.0",
            "3D" => "6.1",
            "3E" => "6.2",
            _ => "3.1"  // Default to level 3.1 which is widely compatible
        };
    }
}
