using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace RTC
{
    /// <summary>
    /// Picks a send bitrate from TWCC feedback: loss and delay are gathered per feedback, folded
    /// into smoothed averages every UpdateIntervalMs, classified into a network state, and turned
    /// into one additive or multiplicative step clamped to [_minBitrate, _maxBitrate].
    /// </summary>
    public class AdvancedTWCCBitrateController
    {
        // Advanced configuration parameters
        private readonly BitrateControllerConfig _config;
        /// <summary>
        /// Guards every mutable field below, because CalculateMaxBitrate and ProcessFeedback may be
        /// called from different threads.
        /// </summary>
        private readonly Lock _lock = new Lock();
        
        // Enhanced bitrate control parameters
        private double _currentBitrate; // Current bitrate bps
        private readonly double _minBitrate = 60000; // Minimum bitrate bps
        private double _maxBitrate; // Maximum bitrate bps
        private bool _inited = false;
        
        // Network condition tracking
        private double _rollingAvgJitter = 0;
        private double _rollingLossRate = 0;
        private DateTime _lastUpdateTime;
        
        // Cached encoder params for recalculation
        private int _lastMaxW = -1;
        private int _lastMaxH = -1;
        private int _lastMaxFps = -1;
        private int _lastEncoderMax = -1;
        private VideoCodecsEnum _lastMaxCodec = (VideoCodecsEnum)(-1);
        
        // Feedback tracking
        private int _accumReceivedCount = 0;
        private int _accumLostCount = 0;
        private double _accumJitterSum = 0;
        private int _accumOwdSampleCount = 0;
        private double _accumOwdAbsSumUs = 0;
        private bool _isFirstFeedback = true;
        
        // Matching by transport-wide sequence number
        private readonly Dictionary<long, long> _pendingLoss = new Dictionary<long, long>(); // seq -> sentTicks for loss detection
        private readonly HashSet<long> _receivedSeqs = new HashSet<long>(); // seqs received (for dedup)
        /// <summary>
        /// Only moves forward, so late or reordered sequence numbers unwrap below it without
        /// rewinding the prune window.
        /// </summary>
        private long _highestUnwrappedSeq = -1; // tracks highest unwrapped seq to avoid prune jumps
        
        /// <summary>
        /// Extends 16-bit transport sequence numbers to a monotonic long. The first call seeds the
        /// reference, so early values are taken as they are.
        /// </summary>
        private long UnwrapSeq(ushort seq)
        {
            if (_highestUnwrappedSeq < 0)
            {
                _highestUnwrappedSeq = seq;
                return seq;
            }
            // The short cast yields the signed distance in [-32768, 32767]. With 65535 as the
            // highest and 2 arriving, (ushort)(2 - 65535) is 3, so the result is 65538 rather than
            // 2.
            short delta = (short)(seq - (ushort)_highestUnwrappedSeq);
            long unwrapped = _highestUnwrappedSeq + delta;
            if (unwrapped > _highestUnwrappedSeq)
            {
                _highestUnwrappedSeq = unwrapped;
            }
            return unwrapped;
        }
        
        // Advanced trend analysis
        private readonly Queue<double> _jitterHistory = new Queue<double>();
        private readonly Queue<double> _lossHistory = new Queue<double>();
        private NetworkTrend _jitterTrend = NetworkTrend.Stable;
        private NetworkTrend _lossTrend = NetworkTrend.Stable;
        
        // State machine tracking
        private NetworkState _currentNetworkState = NetworkState.Unknown;
        private int _consecutiveStableIntervals = 0;
        private int _consecutiveGoodIntervals = 0;
        private int _consecutiveBadIntervals = 0;
        
        // Probe scheduling
        private bool _inProbeMode = false;
        private DateTime _lastProbeTime = DateTime.MinValue;
        private DateTime _probeStartTime = DateTime.MinValue;
        private double _preProbeRate = 0;
        private int _probeFailureCount = 0;
        
        // Go lookback state
        private long _lastDelta = -1;
        
        // One-way delay measurement — both timestamps on same clock (Stopwatch)
        private long _lastCorrelatedSendTicks = -1;
        private long _lastCorrelatedArrivalUs = -1;
        
        // Diagnostic counters
        private int _feedbackCounter = 0;
        
        public event EventHandler<BitrateUpdateEventArgs> OnBitrateChange;
        
        /// <summary>
        /// Read only when the first valid CalculateMaxBitrate call sets the starting rate; changing
        /// it later has no effect.
        /// </summary>
        public bool IsLocal { get; set; } = false;
        
        public AdvancedTWCCBitrateController(BitrateControllerConfig config = null)
        {
            _config = config ?? new BitrateControllerConfig();
            // The first bitrate update cannot run until UpdateIntervalMs after construction.
            _lastUpdateTime = DateTime.UtcNow;
        }
        
        /// <summary>
        /// 计算最大比特率
        /// </summary>
        public void CalculateMaxBitrate(int width, int height, int framerate, VideoCodecsEnum codec, int encoderMaxBitrate = 0)
        {
            // Non-positive dimensions leave the controller uninitialized, and ProcessFeedback
            // drops all feedback until a valid call arrives.
            if (width <= 0 || height <= 0 || framerate <= 0)
            {
                return;
            }
            
            // Skip if parameters unchanged
            if (width == _lastMaxW && height == _lastMaxH && framerate == _lastMaxFps && codec == _lastMaxCodec && encoderMaxBitrate == _lastEncoderMax)
            {
                return;
            }
            
            using (_lock.EnterScope())
            {
                _lastMaxW = width;
                _lastMaxH = height;
                _lastMaxFps = framerate;
                _lastMaxCodec = codec;
                _lastEncoderMax = encoderMaxBitrate;
                
                // Always use encoder ceiling if available — the user's selected bitrate is the ultimate ceiling
                if (encoderMaxBitrate > 0)
                {
                    _maxBitrate = encoderMaxBitrate;
                }
                else
                {
                    // Fallback: calculate from resolution if encoder cap not available
                    long pixels = (long)width * height;
                    int baseBpps;
                    
                    if (pixels <= 352 * 288)        // ≤CIF
                        baseBpps = 13;             // ~13 bits per pixel per second
                    else if (pixels <= 640 * 480)   // ≤480p (SD1x) 
                        baseBpps = 35;             // ~35 bits per pixel per second
                    else if (pixels <= 1280 * 720)  // ≤720p (HD1x)
                        baseBpps = 87;             // ~87 bits per pixel per second
                    else if (pixels <= 1920 * 1080) // ≤1080p (FHD1x)
                        baseBpps = 173;            // ~173 bits per pixel per second
                    else                           // >1080p (QHD1x and above)
                        baseBpps = 347;            // ~347 bits per pixel per second
                    
                    double codecEfficiencyFactor;
                    switch (codec)
                    {
                        case VideoCodecsEnum.H265:
                            codecEfficiencyFactor = 1.15;
                            break;
                        case VideoCodecsEnum.VP8:
                            codecEfficiencyFactor = 0.85;
                            break;
                        case VideoCodecsEnum.AV1:
                            codecEfficiencyFactor = 0.75;
                            break;
                        default:
                            codecEfficiencyFactor = 1.0; // H.264 baseline
                            break;
                    }
                    
                    // The pixel count only selects the tier; the rate scales with frame rate. For
                    // example, 1280x720 at 30 fps with H.264 gives 87 * 30 * 1000 = 2,610,000 bps,
                    // and VP8 at the same size gives 2,218,500 bps.
                    _maxBitrate = baseBpps * framerate * 1000 * codecEfficiencyFactor;
                }
                
                if (!_inited)
                {
                    // Starts at half (local) or a quarter (remote) of the ceiling, but never below
                    // 60 kbps. A remote 2,610,000 bps ceiling starts at 652,500 bps.
                    _currentBitrate = Math.Max(_minBitrate, _maxBitrate / (IsLocal ? 2 : 4));
                    _inited = true;
                }
                else
                {
                    // Cap current bitrate to new max only — never unilaterally increase,
                    // let ProcessFeedback's state machine decide when to ramp up
                    _currentBitrate = Math.Min(_currentBitrate, _maxBitrate);
                }
            }
        }
        
        /// <summary>
        /// 处理TWCC反馈
        /// </summary>
        public void ProcessFeedback(RTCPTWCCFeedback feedback, TwccSentPacketTracker sentTracker = null)
        {
            if (feedback == null) return;
            
            using (_lock.EnterScope())
            {
                // Feedback received before the first valid CalculateMaxBitrate is discarded, not
                // buffered.
                if (!_inited) return;
                
                // Deltas from different feedback reports are never differenced against each other.
                _lastDelta = -1; // Reset lookback state at start of each feedback
                
                foreach (var pkt in feedback.PacketStatuses)
                {
                    switch (pkt.Status)
                    {
                        case TWCCPacketStatusType.NotReceived:
                        {
                            long seq = UnwrapSeq(pkt.SequenceNumber);
                            // A sequence already seen as received is not queued, and an
                            // already-pending one keeps its original timestamp so its grace period
                            // is not restarted.
                            if (!_receivedSeqs.Contains(seq) && !_pendingLoss.ContainsKey(seq))
                            {
                                _pendingLoss[seq] = Stopwatch.GetTimestamp();
                            }
                            // Deltas on either side of a missing packet are not differenced.
                            _lastDelta = -1; // Reset so next received packet doesn't compute cross-gap delta
                            continue;
                        }
                        case TWCCPacketStatusType.ReceivedSmallDelta:
                        case TWCCPacketStatusType.ReceivedLargeOrNegativeDelta:
                        {
                            // A received status without a delta is ignored completely: it is not
                            // counted, and it does not clear a pending loss.
                            if (!pkt.Delta.HasValue) continue;
                            long seq = UnwrapSeq(pkt.SequenceNumber);
                            // A later report of receipt cancels a pending loss, which is why
                            // losses wait for LossConfirmDelayMs before being counted.
                            _pendingLoss.Remove(seq);
                            long delta = pkt.Delta.Value;
                            if (_lastDelta != -1)
                            {
                                // Jitter is the change between consecutive receive deltas, capped
                                // at 50000 so a single outlier cannot dominate the interval
                                // average.
                                double j = Math.Min(Math.Abs(delta - _lastDelta), 50000);
                                _accumJitterSum += j;
                            }
                            _lastDelta = delta;
                            // Each sequence is counted once even if several feedback reports cover
                            // it.
                            if (_receivedSeqs.Add(seq))
                            {
                                _accumReceivedCount++;
                            }
                            break;
                        }
                        default:
                            continue;
                    }
                }
                
                // Delayed loss confirmation: confirm losses after grace period
                if (_pendingLoss.Count > 0)
                {
                    long nowTicks = Stopwatch.GetTimestamp();
                    // Multiplies before dividing to keep precision. With a 10 MHz Stopwatch and
                    // 200 ms, the grace is 2,000,000 ticks.
                    long graceTicks = Stopwatch.Frequency * _config.LossConfirmDelayMs / 1000;
                    List<long> toConfirm = null;
                    foreach (var kvp in _pendingLoss)
                    {
                        if (nowTicks - kvp.Value >= graceTicks)
                        {
                            // Keys are gathered first because the dictionary cannot be modified
                            // while it is being enumerated.
                            toConfirm ??= new List<long>();
                            toConfirm.Add(kvp.Key);
                        }
                    }
                    if (toConfirm != null)
                    {
                        foreach (var seq in toConfirm)
                        {
                            _pendingLoss.Remove(seq);
                            _accumLostCount++;
                        }
                    }
                }
                
                // Prune _receivedSeqs periodically to prevent unbounded growth
                if (_receivedSeqs.Count > 0)
                {
                    // Keeps the last 4096 unwrapped sequence numbers. A NotReceived report for an
                    // older sequence is no longer suppressed by the dedup check.
                    long pruneBelow = _highestUnwrappedSeq - 4096;
                    _receivedSeqs.RemoveWhere(s => s < pruneBelow);
                }
                
                // One-way delay: match transport-wide ext Sequence → SendTime, correlate on arrival
                if (sentTracker != null)
                {
                    LogOneWayDelayMeasurements(feedback, sentTracker);
                }
                
                var now = DateTime.UtcNow;
                if ((now - _lastUpdateTime).TotalMilliseconds >= _config.UpdateIntervalMs)
                {
                    // Counters keep accumulating across feedback reports until the interval
                    // elapses, then they are consumed together.
                    UpdateBitrateControl(now);
                }
            }
        }
        
        /// <summary>
        /// Match TWCC feedback to sent packets: delta arithmetic gives arrival time,
        /// our send time gives OWD.
        /// </summary>
        private void LogOneWayDelayMeasurements(RTCPTWCCFeedback feedback, TwccSentPacketTracker sentTracker)
        {
            int matched = 0;
            int inRange = 0;
            int outRange = 0;
            int owdCount = 0;
            double sumOwdMs = 0;
            double minOwdMs = double.MaxValue;
            double maxOwdMs = double.MinValue;
            
            long MAX_SEND_AGE_TICKS = 10 * Stopwatch.Frequency;
            
            long nowTicks = Stopwatch.GetTimestamp();
            // ReferenceTime counts 64 ms units. A value of 10 gives 640,000 us.
            long referenceTimeUs = (long)feedback.ReferenceTime * 64000L; // 64ms per TWCC tick
            long arrivalUs = 0;
            bool firstReceived = true;
            long sendTicks = 0;
            
            foreach (var pkt in feedback.PacketStatuses)
            {
                // Arrival time advances only through received packets, so each delta is relative
                // to the previous received packet.
                if (pkt.Status == TWCCPacketStatusType.NotReceived || !pkt.Delta.HasValue)
                {
                    continue;
                }
                else
                {
                    matched++;
                    int delta = pkt.Delta.Value;
                    
                    // Accumulate arrival time deltas
                    if (firstReceived)
                    {
                        // The first received packet's delta is relative to the reference time, not
                        // to a previous packet.
                        arrivalUs = referenceTimeUs + delta;
                        firstReceived = false;
                    }
                    else
                    {
                        arrivalUs += delta;
                    }
                }
                
                // Looks up the raw 16-bit sequence number, not the unwrapped one.
                if (!sentTracker.TryGetSendTime(pkt.SequenceNumber, ref sendTicks)) continue;
                
                long sendAge = nowTicks - sendTicks;
                // A negative age or one over 10 s means the tracker entry belongs to an earlier
                // wrap of the sequence space, so it is excluded from the delay statistics.
                bool wrapped = sendAge < 0 || sendAge > MAX_SEND_AGE_TICKS;
                
                // Match found but send time is stale/wrapped — track it, but exclude from OWD
                if (!wrapped)
                {
                    inRange++;
                    
                    if (_lastCorrelatedSendTicks >= 0 && _lastCorrelatedArrivalUs >= 0)
                    {
                        double sendDeltaUs = (sendTicks - _lastCorrelatedSendTicks) * (1_000_000.0 / Stopwatch.Frequency);
                        // This is the change in one-way delay: the arrival spacing minus the send
                        // spacing. Only differences are used, so a constant offset between the two
                        // time bases cancels out. Packets sent 20 ms apart and arrived 25 ms apart
                        // give +5000 us.
                        double owdChangeUs = arrivalUs - _lastCorrelatedArrivalUs - sendDeltaUs;
                        double owdMs = owdChangeUs / 1000.0;
                        sumOwdMs += owdMs;
                        if (owdMs < minOwdMs) minOwdMs = owdMs;
                        if (owdMs > maxOwdMs) maxOwdMs = owdMs;
                        owdCount++;
                        // Only the magnitude is kept, capped at 50 ms, so queue growth and drain
                        // both count as jitter.
                        _accumOwdAbsSumUs += Math.Min(Math.Abs(owdChangeUs), 50000);
                        _accumOwdSampleCount++;
                    }
                    
                    // Always update for next OWD calc
                    _lastCorrelatedSendTicks = sendTicks;
                    _lastCorrelatedArrivalUs = arrivalUs;
                }
                else
                {
                    outRange++;
                }
            }
            
            _feedbackCounter++;
        }
        
        /// <summary>
        /// 更新比特率控制
        /// </summary>
        private void UpdateBitrateControl(DateTime now)
        {
            // Calculate current interval metrics
            int intervalReceived = _accumReceivedCount;
            int intervalLost = _accumLostCount;
            double intervalJitterSum = _accumJitterSum;
            
            // Reset counters
            _accumReceivedCount = 0;
            _accumLostCount = 0;
            _accumJitterSum = 0;
            
            // Transfer OWD abs sum before reset
            int owdCountBefore = _accumOwdSampleCount;
            double owdSumBefore = _accumOwdAbsSumUs;
            _accumOwdSampleCount = 0;
            _accumOwdAbsSumUs = 0;
            
            // Divides by received packets, not by jitter pairs, so the average runs slightly low
            // for small intervals.
            double intervalAvgJitter = intervalReceived > 0 ? intervalJitterSum / intervalReceived : 0;
            
            // Use OWD abs() when we have per-packet OWD samples, fall back to inter-arrival jitter
            double jitterEstimate = owdCountBefore > 0 ? owdSumBefore / owdCountBefore : intervalAvgJitter;
            
            // Losses are counted when confirmed, which can be an interval after they happened. For
            // example, 95 received and 5 lost gives 0.05.
            double intervalLossRate = intervalReceived + intervalLost > 0 ? 
                (double)intervalLost / (intervalReceived + intervalLost) : 0;
            
            // Update rolling averages with first-feedback seeding
            if (_isFirstFeedback)
            {
                // Seeding keeps the moving averages from starting at zero and needing several
                // intervals to catch up.
                _rollingAvgJitter = jitterEstimate;
                _rollingLossRate = intervalLossRate;
                _isFirstFeedback = false;
            }
            else
            {
                // Exponential moving average. With Alpha 0.2, a previous value of 0.10 and a new
                // value of 0 give 0.08.
                _rollingAvgJitter = (1 - _config.Alpha) * _rollingAvgJitter + _config.Alpha * jitterEstimate;
                _rollingLossRate = (1 - _config.Alpha) * _rollingLossRate + _config.Alpha * intervalLossRate;
            }
            
            // Update historical data for trend analysis
            UpdateHistoricalData(jitterEstimate, intervalLossRate);
            
            // Analyze network conditions
            AnalyzeNetworkConditions();
            
            // Determine bitrate action based on current state
            BitrateAction action = DetermineBitrateAction();
            
            // Apply bitrate change
            ApplyBitrateAction(action);
            
            // Update counters for state machine
            UpdateControlState();
            
            _lastUpdateTime = now;
        }
        
        /// <summary>
        /// Analyze current network conditions and update network state
        /// </summary>
        private void AnalyzeNetworkConditions()
        {
            // Determine network state based on current conditions
            if (_rollingLossRate >= _config.CriticalLossThreshold || _rollingAvgJitter >= _config.CriticalJitterThreshold)
            {
                _currentNetworkState = NetworkState.Critical;
            }
            else if (_rollingLossRate >= _config.HighLossThreshold || _rollingAvgJitter >= _config.HighJitterThreshold)
            {
                _currentNetworkState = NetworkState.Poor;
            }
            else if (_rollingLossRate >= _config.ModerateLossThreshold || _rollingAvgJitter >= _config.ModerateJitterThreshold)
            {
                _currentNetworkState = NetworkState.Fair;
            }
            else if (_rollingLossRate < _config.LowLossThreshold && _rollingAvgJitter < _config.LowJitterThreshold)
            {
                _currentNetworkState = NetworkState.Excellent;
            }
            else
            {
                _currentNetworkState = NetworkState.Good;
            }
            
            // Analyze trends
            _jitterTrend = AnalyzeTrend(_jitterHistory);
            _lossTrend = AnalyzeTrend(_lossHistory);
            
            // Handle probe mode logic
            if (_inProbeMode)
            {
                // Runs before the action is chosen, so a probe that ends here lets the same
                // interval take a normal action.
                HandleProbeMode();
            }
        }
        
        /// <summary>
        /// Analyze trend from historical data
        /// </summary>
        private NetworkTrend AnalyzeTrend(Queue<double> history)
        {
            // Reports Stable until the window is full.
            if (history.Count < _config.TrendAnalysisWindow)
                return NetworkTrend.Stable;
            
            double[] values = history.ToArray();
            int increasing = 0;
            int decreasing = 0;
            
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] > values[i - 1]) increasing++;
                else if (values[i] < values[i - 1]) decreasing++;
            }
            
            // A strict majority of steps is required. A window of 5 has 4 steps and needs 3, and a
            // window of 6 has 5 steps and also needs 3.
            if (increasing > (values.Length - 1) / 2) return NetworkTrend.Degrading;
            if (decreasing > (values.Length - 1) / 2) return NetworkTrend.Improving;
            return NetworkTrend.Stable;
        }
        
        /// <summary>
        /// Determine appropriate bitrate action based on current state
        /// </summary>
        private BitrateAction DetermineBitrateAction()
        {
            // Priority 1: If in probe mode, hold steady (don't interfere with probing)
            if (_inProbeMode)
            {
                return BitrateAction.HoldSteady;
            }
            
            // Priority 2: Emergency response for critical network conditions
            if (_currentNetworkState == NetworkState.Critical)
            {
                // Immediate aggressive response for critical conditions
                return _consecutiveBadIntervals >= 2 ? BitrateAction.EmergencyDecrease : BitrateAction.ModerateDecrease;
            }
            
            // Priority 3: Poor network conditions - steady decrease
            if (_currentNetworkState == NetworkState.Poor)
            {
                return _consecutiveBadIntervals >= 2 ? BitrateAction.AggressiveDecrease : BitrateAction.GentleDecrease;
            }
            
            // Priority 4: Moderate network conditions
            if (_currentNetworkState == NetworkState.Fair)
            {
                // Check if we should decrease due to loss or increase if very stable
                if (_rollingLossRate >= _config.ModerateLossThreshold || _jitterTrend == NetworkTrend.Degrading)
                {
                    return BitrateAction.GentleDecrease;
                }
                else if (_rollingLossRate < _config.LowLossThreshold && _consecutiveStableIntervals >= _config.StabilityRequiredIntervals)
                {
                    return BitrateAction.GentleIncrease;
                }
                return BitrateAction.HoldSteady;
            }
            
            // Priority 5: Good/Excellent network conditions - consider increase
            if (_currentNetworkState == NetworkState.Good || _currentNetworkState == NetworkState.Excellent)
            {
                return DetermineIncreaseAction();
            }
            
            return BitrateAction.HoldSteady;
        }
        
        /// <summary>
        /// Determine increase action based on stability and configuration
        /// </summary>
        private BitrateAction DetermineIncreaseAction()
        {
            // Check if bitrate is already at max
            if (_currentBitrate >= _maxBitrate * 0.95)
            {
                return BitrateAction.HoldSteady;
            }
            
            // Conservative stability requirements
            if (_config.ConservativeMode)
            {
                if (_consecutiveGoodIntervals >= _config.StabilityRequiredIntervals)
                {
                    return BitrateAction.GentleIncrease;
                }
                return BitrateAction.HoldSteady;
            }
            
            // Check for trend degradation - must stop increasing if trends are degrading
            if (_jitterTrend == NetworkTrend.Degrading || _lossTrend == NetworkTrend.Degrading)
            {
                return BitrateAction.HoldSteady;
            }
            
            // Probe optimization logic for stable excellent conditions
            if (ShouldEnterProbeMode())
            {
                return BitrateAction.ProbeIncrease;
            }
            
            // Regular increase logic based on network quality
            if (_currentNetworkState == NetworkState.Excellent)
            {
                return BitrateAction.AggressiveIncrease;
            }
            else
            {
                return BitrateAction.ModerateIncrease;
            }
        }
        
        /// <summary>
        /// Apply the determined bitrate action
        /// </summary>
        private void ApplyBitrateAction(BitrateAction action)
        {
            double previousBitrate = _currentBitrate;
            
            switch (action)
            {
                case BitrateAction.GentleIncrease:
                    _currentBitrate += _config.GentleIncreaseRate;
                    break;
                    
                case BitrateAction.ModerateIncrease:
                    _currentBitrate += _config.ModerateIncreaseRate;
                    break;
                    
                case BitrateAction.AggressiveIncrease:
                    _currentBitrate += _config.AggressiveIncreaseRate;
                    break;
                    
                case BitrateAction.ProbeIncrease:
                    // Saves the pre-probe rate before adding the step, so a failed probe reverts
                    // to the rate before the increase.
                    EnterProbeMode();
                    _currentBitrate += _config.AggressiveIncreaseRate;
                    break;
                    
                case BitrateAction.GentleDecrease:
                    _currentBitrate *= 0.95; // 5% decrease
                    break;
                    
                case BitrateAction.ModerateDecrease:
                    _currentBitrate *= 0.85; // 15% decrease
                    break;
                    
                case BitrateAction.AggressiveDecrease:
                    _currentBitrate *= 0.70; // 30% decrease
                    break;
                    
                case BitrateAction.EmergencyDecrease:
                    _currentBitrate *= 0.50; // 50% decrease for critical conditions
                    break;
                    
                case BitrateAction.HoldSteady:
                default:
                    // No bitrate change
                    break;
            }
            
            // Apply bitrate boundaries
            _currentBitrate = Math.Max(_minBitrate, Math.Min(_currentBitrate, _maxBitrate));
            
            // Notify about bitrate change if significant
            if (HasSignificantChange(previousBitrate, _currentBitrate))
            {
                // Handlers run while _lock is held and block other callers until they return.
                SafeInvokeEvent(_currentBitrate, _currentNetworkState.ToString(), action.ToString());
            }
        }
        
        /// <summary>
        /// Check if the bitrate change is significant enough to notify
        /// </summary>
        private bool HasSignificantChange(double previous, double current)
        {
            // From zero, any change counts as significant.
            if (Math.Abs(previous) < double.Epsilon)
                return true;
            
            double changePercent = Math.Abs(current - previous) / previous;
            // Each step is compared on its own. At 1,000,000 bps, a 15,000 bps step (1.5%) raises
            // no event, even if several such steps add up to more.
            return changePercent > 0.02; // 2% change threshold
        }
        
        /// <summary>
        /// Update historical data for trend analysis
        /// </summary>
        private void UpdateHistoricalData(double intervalAvgJitter, double intervalLossRate)
        {
            // Both queues are always pushed and popped together, so they stay the same length.
            _jitterHistory.Enqueue(intervalAvgJitter);
            _lossHistory.Enqueue(intervalLossRate);
            
            // Maintain window size
            while (_jitterHistory.Count > _config.TrendAnalysisWindow)
            {
                _jitterHistory.Dequeue();
                _lossHistory.Dequeue();
            }
        }
        
        /// <summary>
        /// Handle probe mode evaluation and timeout
        /// </summary>
        private void HandleProbeMode()
        {
            // Uses the wall clock rather than the update's timestamp.
            double probeTime = (DateTime.UtcNow - _probeStartTime).TotalSeconds;
            
            // Check for probe failure conditions
            if (_currentNetworkState >= NetworkState.Fair || probeTime > _config.ProbeTimeoutSeconds)
            {
                // Probe failed - network couldn't handle increased bitrate
                ExitProbeMode(false, "Network degradation or timeout during probe");
                return;
            }
            
            // Check for probe success (sustained good conditions)
            if (probeTime >= _config.ProbeSuccessMinDurationSeconds && _currentNetworkState < NetworkState.Fair)
            {
                // Probe successful - can maintain increased bitrate
                ExitProbeMode(true, "Probe successful");
                return;
            }
        }
        
        /// <summary>
        /// Determine if entering probe mode is appropriate
        /// </summary>
        private bool ShouldEnterProbeMode()
        {
            // Setting MaxProbeFailures to 0 disables probing.
            if (_config.ConservativeMode || _config.MaxProbeFailures == 0)
                return false;
            
            // Check probe interval and failure conditions
            double timeSinceLastProbe = (DateTime.UtcNow - _lastProbeTime).TotalSeconds;
            if (timeSinceLastProbe < _config.ProbeMinIntervalSeconds)
                return false;
            
            // The failure count only drops after a successful probe, and a probe cannot start at
            // the cap, so probing stops permanently once the cap is reached.
            if (_probeFailureCount >= _config.MaxProbeFailures)
                return false;
            
            // Conditions favorable for probe: stable good network, not near max bitrate
            return _consecutiveGoodIntervals >= 5 && 
                   _currentBitrate < _maxBitrate * 0.8;
        }
        
        /// <summary>
        /// Enter probe mode for testing higher bitrate
        /// </summary>
        private void EnterProbeMode()
        {
            _inProbeMode = true;
            _preProbeRate = _currentBitrate;
            _probeStartTime = DateTime.UtcNow;
            _lastProbeTime = _probeStartTime;
        }
        
        /// <summary>
        /// Exit probe mode with success or failure
        /// </summary>
        private void ExitProbeMode(bool successful, string reason = "")
        {
            _inProbeMode = false;
            
            if (!successful)
            {
                // Probe failed - revert to pre-probe bitrate
                _probeFailureCount = Math.Min(_probeFailureCount + 1, _config.MaxProbeFailures);
                // The reverted rate is not clamped here; the ApplyBitrateAction call later in the
                // same update applies the bounds.
                _currentBitrate = _preProbeRate;
                
                // A failed probe always raises an event, whatever the size of the change.
                SafeInvokeEvent(_currentBitrate, _currentNetworkState.ToString(), "Probe failed: " + reason);
            }
            else
            {
                // Probe successful - reset failure counter
                _probeFailureCount = Math.Max(0, _probeFailureCount - 1);
            }
        }
        
        /// <summary>
        /// Update control state counters based on network conditions
        /// </summary>
        private void UpdateControlState()
        {
            // Update consecutive interval counters
            if (_currentNetworkState == NetworkState.Excellent || _currentNetworkState == NetworkState.Good)
            {
                // Counters saturate at MaxConsecutiveCounter instead of overflowing.
                _consecutiveGoodIntervals = Math.Min(_consecutiveGoodIntervals + 1, _config.MaxConsecutiveCounter);
                _consecutiveBadIntervals = 0;
            }
            else
            {
                // Fair, Poor and Critical all count as bad intervals.
                _consecutiveGoodIntervals = 0;
                _consecutiveBadIntervals = Math.Min(_consecutiveBadIntervals + 1, _config.MaxConsecutiveCounter);
            }
            
            // Update stability counter (stable if both trends are stable)
            if (_jitterTrend == NetworkTrend.Stable && _lossTrend == NetworkTrend.Stable)
            {
                _consecutiveStableIntervals = Math.Min(_consecutiveStableIntervals + 1, _config.MaxConsecutiveCounter);
            }
            else
            {
                _consecutiveStableIntervals = 0;
            }
        }
        
        /// <summary>
        /// Network state enumeration
        /// </summary>
        private enum NetworkState
        {
            Unknown = 0,
            Excellent = 1,
            Good = 2,
            Fair = 3,
            Poor = 4,
            Critical = 5
        }
        
        /// <summary>
        /// Network trend enumeration
        /// </summary>
        private enum NetworkTrend
        {
            Improving = 0,
            Stable = 1,
            Degrading = 2
        }
        
        /// <summary>
        /// Bitrate action enumeration
        /// </summary>
        private enum BitrateAction
        {
            HoldSteady = 0,
            GentleIncrease = 1,
            ModerateIncrease = 2,
            AggressiveIncrease = 3,
            ProbeIncrease = 4,
            GentleDecrease = 5,      // 5% decrease
            ModerateDecrease = 6,    // 15% decrease
            AggressiveDecrease = 7,  // 30% decrease
            EmergencyDecrease = 8    // 50% decrease for critical conditions
        }
        
        /// <summary>
        /// 安全地调用事件，防止未处理异常影响主流程
        /// </summary>
        private void SafeInvokeEvent(double bitrate, string networkState, string reason)
        {
            try
            {
                OnBitrateChange?.Invoke(this, new BitrateUpdateEventArgs(bitrate, networkState, reason));
            }
            catch (Exception)
            {
                // Event subscribers failed, ignore - don't let it affect main process
            }
        }
    }
}
