/*
 * Feeds hand-built transport-wide feedback to AdvancedTWCCBitrateController and records each
 * bitrate it announces.
 */
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using Xunit;

namespace RTC.Tests;

public class BitrateControllerTests
{
    // 20 packets evenly spaced by 5 ms; every other one lost, or all received.
    [Theory]
    [InlineData(true, 425_000)]   // critical loss: a 15% cut
    [InlineData(false, 600_000)]  // clean network: the aggressive step up
    public void LossLowersTheBitrateAndACleanNetworkRaisesIt(bool loss, double expected)
    {
        // Zero update and loss-confirm delays let a single report produce a change, and the
        // expected list holds exactly one value.
        var controller = new AdvancedTWCCBitrateController(new BitrateControllerConfig { UpdateIntervalMs = 0, LossConfirmDelayMs = 0 });
        var changes = new List<double>();
        controller.OnBitrateChange += (sender, e) => changes.Add(e.Bitrate);
        controller.CalculateMaxBitrate(1280, 720, 30, VideoCodecsEnum.H264, 2_000_000); // starts at a quarter: 500 kbps

        // A delta of 20 units of 250 us is the 5 ms spacing, and null marks a lost packet, so loss
        // drops 10 of 20; the expectations are 500000 × 0.85 and 500000 × 1.2.
        int?[] deltas = Enumerable.Range(0, 20).Select(i => loss && i % 2 == 1 ? null : (int?)20).ToArray();
        controller.ProcessFeedback(new RTCPTWCCFeedback(Rtcp.TwccFeedback(1000, 0, deltas)));

        Assert.Equal([expected], changes);
    }

    [Fact]
    public void FeedbackBeforeTheEncoderStatisticsIsIgnored()
    {
        var controller = new AdvancedTWCCBitrateController(new BitrateControllerConfig { UpdateIntervalMs = 0 });
        bool changed = false;
        controller.OnBitrateChange += (sender, e) => changed = true;

        // CalculateMaxBitrate was never called here, and the feedback alone must bring no change.
        controller.ProcessFeedback(new RTCPTWCCFeedback(Rtcp.TwccFeedback(1, 0, [20, 20, 20])));

        Assert.False(changed);
    }
}
