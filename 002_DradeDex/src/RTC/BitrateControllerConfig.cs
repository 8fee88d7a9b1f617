using System;

namespace RTC
{
    /// <summary>
    /// Tuning of AdvancedTWCCBitrateController. Loss thresholds are fractions of the packets of an
    /// interval, jitter thresholds microseconds (per-sample jitter is capped at 50,000), increase rates
    /// bits per second added per interval. Each set of thresholds rises from Low to Critical.
    /// </summary>
    public class BitrateControllerConfig
    {
        public int UpdateIntervalMs { get; set; } = 1000;
        public int LossConfirmDelayMs { get; set; } = 300;
        /// <summary>
        /// Alpha 0.3 is a fraction, not a threshold.
        /// </summary>
        public double Alpha { get; set; } = 0.3;

        /// <summary>
        /// 0.02 means 2 of every 100 packets in an interval.
        /// </summary>
        public double LowLossThreshold { get; set; } = 0.02;
        public double ModerateLossThreshold { get; set; } = 0.05;
        public double HighLossThreshold { get; set; } = 0.10;
        public double CriticalLossThreshold { get; set; } = 0.20;

        /// <summary>
        /// 5_000 µs is 5 ms. Critical at 45_000 sits just under the 50,000 per-sample cap, so a
        /// single capped sample exceeds it.
        /// </summary>
        public double LowJitterThreshold { get; set; } = 5_000;
        public double ModerateJitterThreshold { get; set; } = 15_000;
        public double HighJitterThreshold { get; set; } = 30_000;
        public double CriticalJitterThreshold { get; set; } = 45_000;

        public int StabilityRequiredIntervals { get; set; } = 3;
        public bool ConservativeMode { get; set; } = false;
        /// <summary>
        /// At the 1000 ms interval, the gentle rate takes 1.0 Mbps to 1.1 Mbps in four intervals.
        /// The aggressive rate does it in one.
        /// </summary>
        public double GentleIncreaseRate { get; set; } = 25_000;
        public double ModerateIncreaseRate { get; set; } = 50_000;
        public double AggressiveIncreaseRate { get; set; } = 100_000;
        public int TrendAnalysisWindow { get; set; } = 5;

        /// <summary>
        /// The probe settings are in seconds, while UpdateIntervalMs and LossConfirmDelayMs are in
        /// milliseconds.
        /// </summary>
        public double ProbeTimeoutSeconds { get; set; } = 5;
        public double ProbeSuccessMinDurationSeconds { get; set; } = 3;
        public double ProbeMinIntervalSeconds { get; set; } = 30;
        public int MaxProbeFailures { get; set; } = 3;
        public int MaxConsecutiveCounter { get; set; } = 100;
    }

    /// <summary>
    /// Immutable: each value is set once in the constructor.
    /// </summary>
    public class BitrateUpdateEventArgs : EventArgs
    {
        public BitrateUpdateEventArgs(double bitrate, string networkState, string reason)
        {
            Bitrate = bitrate;
            NetworkState = networkState;
            Reason = reason;
        }

        /// <summary>Target bitrate in bits per second.</summary>
        public double Bitrate { get; }

        public string NetworkState { get; }

        public string Reason { get; }
    }
}
