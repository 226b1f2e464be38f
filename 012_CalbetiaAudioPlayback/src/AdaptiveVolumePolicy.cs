/*
 * Turns microphone level readings in dB into a playback volume between configured bounds. AddLevel
 * groups readings into roughly one-second windows and takes each window's median. It updates a
 * slow background reference from a low percentile of recent medians and keeps an exponentially
 * smoothed level. EvaluateCandidate maps the gap between the two to a desired gain, which
 * ApplyCandidate adopts as target only after repeated confirmation beyond a hysteresis band; Gain
 * then moves toward it in small steps per window. A confirmed acoustic measurement can replace the
 * background reference, while UpdateOptions and Reset change the bounds.
 */
using System;
using System.Collections.Generic;

namespace Calbetia.AudioPlayback
{
    public sealed class AdaptiveVolumeOptions
    {
        public float Minimum { get; }
        public float Baseline { get; }
        public float Maximum { get; }

        public AdaptiveVolumeOptions(float minimum = 0.4f, float baseline = 0.7f, float maximum = 1f)
        {
            if (!Valid(minimum) || !Valid(baseline) || !Valid(maximum) ||
                minimum < 0.1f || minimum > baseline || baseline > maximum || maximum > 1f)
                throw new ArgumentOutOfRangeException(nameof(minimum), "音量比例须满足 0.1 ≤ 最低 ≤ 基准 ≤ 最高 ≤ 1。");
            Minimum = minimum;
            Baseline = baseline;
            Maximum = maximum;
        }

        /// <summary>
        /// Baseline is the midpoint: FromRange(0.4, 1) gives 0.7, the same as the defaults.
        /// </summary>
        public static AdaptiveVolumeOptions FromRange(float minimum, float maximum)
            => new AdaptiveVolumeOptions(minimum, minimum + (maximum - minimum) / 2f, maximum);

        private static bool Valid(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    public sealed class AdaptiveVolumePolicy
    {
        public const bool AcousticCalibrationFeatureEnabled = false;
        // 以 -50 dBFS 作为估计的安静基准，背景参考限制在 -60 到 -40 dBFS 之间。
        private const double EstimatedQuietFloor = -50;
        private const double EstimatedQuietFloorMin = -60;
        private const double EstimatedQuietFloorMax = -40;
        public const bool AmbientBaselineLearningEnabled = true;

        /// <summary>
        /// Readings of the open window, capped at the newest 32.
        /// </summary>
        private readonly List<double> levels = new List<double>(12);
        /// <summary>
        /// Medians of the last 120 completed windows, feeding the background percentile.
        /// </summary>
        private readonly Queue<double> referenceHistory = new Queue<double>(120);
        private AdaptiveVolumeOptions options;
        private double lastSample = -1;
        private double windowStart = double.NaN;
        /// <summary>
        /// reference and smoothed are dB levels, and their difference drives the candidate gain.
        /// </summary>
        private double reference = EstimatedQuietFloor;
        private double smoothed = EstimatedQuietFloor;
        /// <summary>
        /// target is the confirmed gain, and Gain moves toward it by one step per window.
        /// </summary>
        private float target = 1f;
        /// <summary>
        /// direction is +1 or -1 while a change awaits confirmation and 0 otherwise; confirmation
        /// counts agreeing windows.
        /// </summary>
        private int direction;
        private int confirmation;
        private bool initialTargetPending;
        private bool acousticMode;
        private bool basicReady;
        private double basicReference = EstimatedQuietFloor;
        /// <summary>
        /// Median of the first full window, NaN until one exists. It selects which mapping
        /// EvaluateCandidate uses.
        /// </summary>
        private double ambientAnchor = double.NaN;
        private double pendingAcousticReference = double.NaN;
        /// <summary>
        /// Speech level scaled to full playback gain, set once an acoustic reference is confirmed.
        /// </summary>
        private double fullSpeechLevel = double.NaN;
        private int acousticConfirmations;
        private long diagnosticDecisions;
        private long diagnosticSuppressions;
        private double diagnosticMedian = double.NaN;
        private double diagnosticCandidate = double.NaN;
        private double diagnosticUnclamped = double.NaN;
        private string diagnosticDecision = "not-ready";
        private string diagnosticSuppression = "none";

        public DiagnosticSnapshot ReadDiagnostics() => new DiagnosticSnapshot
        {
            SampleMilliseconds = lastSample,
            Median = diagnosticMedian,
            Smoothed = smoothed,
            Reference = ReferenceLevel,
            UnclampedCandidate = diagnosticUnclamped,
            Candidate = diagnosticCandidate,
            Target = target,
            Gain = Gain,
            Minimum = options.Minimum,
            Baseline = options.Baseline,
            Maximum = options.Maximum,
            Ready = IsCalibrated,
            AcousticReference = HasAcousticReference,
            Direction = direction,
            Confirmations = confirmation,
            WindowSamples = levels.Count,
            Decisions = diagnosticDecisions,
            Suppressions = diagnosticSuppressions,
            Decision = diagnosticDecision,
            Suppression = diagnosticSuppression
        };

        public sealed class DiagnosticSnapshot
        {
            public double SampleMilliseconds { get; internal set; }
            public double Median { get; internal set; }
            public double Smoothed { get; internal set; }
            public double Reference { get; internal set; }
            public double UnclampedCandidate { get; internal set; }
            public double Candidate { get; internal set; }
            public float Target { get; internal set; }
            public float Gain { get; internal set; }
            public float Minimum { get; internal set; }
            public float Baseline { get; internal set; }
            public float Maximum { get; internal set; }
            public bool Ready { get; internal set; }
            public bool AcousticReference { get; internal set; }
            public int Direction { get; internal set; }
            public int Confirmations { get; internal set; }
            public int WindowSamples { get; internal set; }
            public long Decisions { get; internal set; }
            public long Suppressions { get; internal set; }
            public string Decision { get; internal set; }
            public string Suppression { get; internal set; }
        }
        public double RequiredGain { get; private set; }
        public float TargetGain => target;
        public float Gain { get; private set; } = 1f;
        public bool IsCalibrated { get; private set; }
        public bool HasAcousticReference => IsCalibrated && Finite(fullSpeechLevel);
        public double ReferenceLevel => IsCalibrated ? reference : double.NaN;

        public void EnableAcousticCalibration()
        {
            // 真实推送的基础增益只使用本机噪声。声学校准有独立的实验开关和隔离映像，
            // 不能让旧评分状态进入自适应音量策略。
        }

        /// <summary>
        /// Returns true when a measurement confirms or refreshes the acoustic reference. It is
        /// ignored unless acoustic mode is on, confidence is at least 0.65, gain lies in 0.1..1,
        /// speech lies in -90..0 dB and noise in -120..0 dB.
        /// </summary>
        public bool AddAcousticMeasurement(AcousticMeasurement measurement)
        {
            if (!acousticMode ||
                measurement == null ||
                !Finite(measurement.Confidence) || measurement.Confidence < 0.65 ||
                !Finite(measurement.SpeechLevel) || !Finite(measurement.NoiseLevel) || !Finite(measurement.PlaybackGain) ||
                measurement.PlaybackGain < 0.1f || measurement.PlaybackGain > 1f ||
                measurement.SpeechLevel < -90d || measurement.SpeechLevel > 0d ||
                measurement.NoiseLevel < -120d || measurement.NoiseLevel > 0d)
                return false;

            // 扣除播放增益，换算为满增益下的语音电平。
            double playbackAdjusted = measurement.SpeechLevel - 20d * Math.Log10(measurement.PlaybackGain);
            // Example: speech at -30 dB measured at gain 0.5 is about -24 dB at full gain. A
            // confirmed reference that moves by more than 6 dB is abandoned in favour of the
            // background reference, and this measurement starts a new confirmation.
            if (HasAcousticReference && Math.Abs(playbackAdjusted - fullSpeechLevel) > 6d)
            {
                fullSpeechLevel = double.NaN;
                reference = basicReady ? basicReference : measurement.NoiseLevel;
                smoothed = measurement.NoiseLevel;
                pendingAcousticReference = playbackAdjusted;
                acousticConfirmations = 1;
                SuppressWithReason("acoustic-path-change");
                return false;
            }
            // Two measurements within 4 dB of each other are needed. A farther reading restarts
            // the count with itself as the candidate, and agreeing readings are averaged.
            if (!Finite(pendingAcousticReference) || Math.Abs(playbackAdjusted - pendingAcousticReference) > 4)
            {
                pendingAcousticReference = playbackAdjusted;
                acousticConfirmations = 1;
                return false;
            }
            pendingAcousticReference = 0.5 * (pendingAcousticReference + playbackAdjusted);
            if (++acousticConfirmations < 2) return false;

            bool initialReference = !HasAcousticReference;
            fullSpeechLevel = pendingAcousticReference;
            // Sets the reference 10 dB below the speech level at baseline gain: full speech at -24
            // dB with baseline 0.7 gives -24 - 3.1 - 10, about -37.1 dB.
            reference = fullSpeechLevel + 20d * Math.Log10(options.Baseline) - Calibration.AnchorOffsetDb;
            if (initialReference) smoothed = measurement.NoiseLevel;
            IsCalibrated = true;
            if (initialReference) SuppressWithReason("acoustic-reference");
            return true;
        }

        /// <summary>
        /// New bounds keep the current target, only clamped into range, and cancel any pending
        /// change. initialTargetPending lets the next differing candidate start confirming without
        /// clearing the hysteresis band.
        /// </summary>
        public void UpdateOptions(AdaptiveVolumeOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            if (IsCalibrated)
            {
                if (HasAcousticReference)
                    reference = fullSpeechLevel + 20d * Math.Log10(options.Baseline) - Calibration.AnchorOffsetDb;
                // 不把新上限重新计入模型或剥夺声学校准。保留上一已生效增益，
                // 仅把当前目标边界限制在新上下限内。
                target = Math.Max(options.Minimum, Math.Min(options.Maximum, target));
                direction = 0;
                confirmation = 0;
                diagnosticDecision = "options-updated";
            }
            else
            {
                target = options.Baseline;
            }
            initialTargetPending = true;
            // Run only to refresh RequiredGain and the diagnostics; target is not changed here.
            EvaluateCandidate();
        }

        public AdaptiveVolumePolicy(AdaptiveVolumeOptions options)
        {
            Reset(options);
        }

        /// <summary>
        /// Restarts from the estimated -50 dBFS floor and is ready at once, with Gain and target at
        /// the baseline.
        /// </summary>
        public void Reset(AdaptiveVolumeOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            Gain = target = options.Baseline;
            RequiredGain = options.Baseline;
            initialTargetPending = true;
            basicReady = true;
            basicReference = reference = smoothed = EstimatedQuietFloor;
            ambientAnchor = double.NaN;
            IsCalibrated = true;
            lastSample = -1;
            referenceHistory.Clear();
            fullSpeechLevel = pendingAcousticReference = double.NaN;
            acousticConfirmations = 0;
            diagnosticMedian = diagnosticCandidate = diagnosticUnclamped = double.NaN;
            SuppressWithReason("reset");
            diagnosticDecision = "estimated-floor";
        }

        public void Suppress()
        {
            SuppressWithReason("external");
        }

        /// <summary>
        /// Discards the partial window and any pending direction, so readings that straddle an
        /// interruption never form a decision.
        /// </summary>
        public void SuppressWithReason(string reason)
        {
            levels.Clear();
            windowStart = double.NaN;
            direction = confirmation = 0;
            diagnosticSuppressions++;
            diagnosticSuppression = reason;
            diagnosticDecision = "suppressed";
        }

        public void AddLevel(double db, double milliseconds)
        {
            // Non-finite values, negative times and timestamps not later than the previous one are
            // ignored.
            if (!Finite(db) || !Finite(milliseconds) || milliseconds < 0 || milliseconds <= lastSample) return;
            if (lastSample >= 0 && milliseconds - lastSample > 250)
                SuppressWithReason("sample-gap");
            lastSample = milliseconds;
            // The window opens 100 ms before its first reading, so it closes at a reading at least
            // 900 ms later: a first reading at 5000 ms closes at 5900 ms or after.
            if (double.IsNaN(windowStart)) windowStart = milliseconds - 100;
            if (levels.Count == 32) levels.RemoveAt(0);
            levels.Add(Math.Max(-120, Math.Min(0, db)));
            if (milliseconds - windowStart < 1000) return;

            // With fewer than eight readings there is no median, and pending changes are cancelled
            // instead.
            if (levels.Count >= 8)
            {
                double median = Median(levels);
                diagnosticMedian = median;
                if (referenceHistory.Count == 120) referenceHistory.Dequeue();
                referenceHistory.Enqueue(median);
                UpdateBackgroundReference();

                // The first median becomes the ambient anchor. If it is above -40 dB, smoothed
                // jumps straight to it rather than creeping up from the floor.
                if (!Finite(ambientAnchor))
                {
                    ambientAnchor = median;
                    if (median > EstimatedQuietFloorMax) smoothed = median;
                }
                // Exponential smoothing with weight 0.2: smoothed -50 and median -40 gives -48.
                smoothed += 0.2 * (median - smoothed);
                ApplyCandidate();
            }
            else
            {
                direction = confirmation = 0;
                diagnosticDecision = "insufficient-window";
            }
            levels.Clear();
            windowStart = double.NaN;
        }

        private void UpdateBackgroundReference()
        {
            if (!basicReady || referenceHistory.Count == 0) return;
            var values = referenceHistory.ToArray();
            Array.Sort(values);
            // 20th percentile: with 120 medians the index is 119 × 0.2 truncated, which is 23.
            double observedReference = values[(int)((values.Length - 1) * 0.2)];
            // 以 20% 分位估计背景，每次最多下降 0.25 dB、上升 0.01 dB。
            basicReference += Math.Max(-0.25, Math.Min(0.01, observedReference - basicReference));
            basicReference = Math.Max(EstimatedQuietFloorMin, Math.Min(EstimatedQuietFloorMax, basicReference));
            // A confirmed acoustic reference takes precedence over the background estimate.
            if (!HasAcousticReference) reference = basicReference;
        }

        /// <summary>
        /// Returns the desired gain clamped to the options. RequiredGain keeps the unclamped value,
        /// limited to 0..16.
        /// </summary>
        private float EvaluateCandidate()
        {
            double dbDelta = IsCalibrated ? smoothed - reference : 0;
            // Differences under 2 dB count as none.
            if (Math.Abs(dbDelta) < Calibration.DeadbandDb) dbDelta = 0;
            double candidate;
            if (!IsCalibrated)
            {
                candidate = options.Baseline;
            }
            else if (HasAcousticReference)
            {
                // Gain follows the dB difference directly: 6 dB above the reference roughly
                // doubles the baseline.
                candidate = options.Baseline * Math.Pow(10, dbDelta / 20);
            }
            else if (!Finite(ambientAnchor))
            {
                candidate = options.Baseline;
            }
            else if (ambientAnchor > EstimatedQuietFloorMax)
            {
                // After a loud start, gain rises linearly from Minimum to Baseline between
                // reference and anchor, then climbs to Maximum 10 dB above the anchor. With
                // reference -50, anchor -35 and smoothed -42.5, position is 7.5/15 = 0.5, so the
                // defaults give 0.55.
                const double upperRangeDb = 10;
                double primaryReference = reference;
                double noiseAnchor = ambientAnchor;
                if (smoothed <= primaryReference + Calibration.DeadbandDb)
                    candidate = options.Minimum;
                else if (smoothed <= noiseAnchor)
                {
                    double position = (smoothed - primaryReference) / Math.Max(2, noiseAnchor - primaryReference);
                    position = Math.Max(0, Math.Min(1, position));
                    candidate = options.Minimum + (options.Baseline - options.Minimum) * position;
                }
                else if (smoothed - noiseAnchor < Calibration.DeadbandDb)
                    candidate = options.Baseline;
                else
                {
                    double upside = smoothed - noiseAnchor;
                    double position = Math.Pow(10, 0.5 * upside / 20) - 1;
                    double fullPosition = Math.Pow(10, 0.5 * upperRangeDb / 20) - 1;
                    candidate = options.Baseline + (options.Maximum - options.Baseline) *
                                Math.Min(1, position / Math.Max(0.000001, fullPosition));
                }
            }
            else
            {
                // After a quiet start, only a rise above the reference counts, on a half-rate dB
                // curve. 0 dB gives Minimum; 12 dB gives 10^0.3 - 1, about 0.995, so the defaults
                // reach about 0.997.
                double position = Math.Pow(10, 0.5 * Math.Max(0, dbDelta) / 20) - 1;
                candidate = options.Minimum + (options.Maximum - options.Minimum) * position;
            }

            RequiredGain = Math.Max(0, Math.Min(16, candidate));
            var clamped = (float)Math.Max(options.Minimum, Math.Min(options.Maximum, candidate));
            diagnosticUnclamped = candidate;
            diagnosticCandidate = clamped;
            return clamped;
        }

        private void ApplyCandidate()
        {
            float desired = EvaluateCandidate();
            diagnosticDecisions++;
            // Until the first target is reached, or when the candidate sits on a bound, any
            // difference starts confirmation, not only one beyond the 0.03 hysteresis.
            bool forceInitialTarget = initialTargetPending && Math.Abs(desired - target) > 0.000001f;
            bool crossedConstraint = (desired == options.Minimum || desired == options.Maximum) &&
                                    Math.Abs(desired - target) > 0.000001f;
            if (Math.Abs(desired - target) >= Calibration.HysteresisGain || forceInitialTarget || crossedConstraint)
            {
                int candidateDirection = desired > target ? 1 : -1;
                // Reversing direction restarts the count. Raising needs 2 agreeing windows and
                // lowering needs 3.
                if (direction != candidateDirection)
                {
                    direction = candidateDirection;
                    confirmation = 0;
                }
                diagnosticDecision = direction > 0 ? "confirm-up" : "confirm-down";
                if (++confirmation >= (direction > 0 ? Calibration.RaiseConfirmations : Calibration.LowerConfirmations))
                {
                    diagnosticDecision = direction > 0 ? "target-up" : "target-down";
                    target = desired;
                    initialTargetPending = false;
                    confirmation = direction = 0;
                }
            }
            else
            {
                diagnosticDecision = "within-hysteresis";
                if (initialTargetPending && Math.Abs(desired - target) <= 0.000001f)
                    initialTargetPending = false;
                confirmation = direction = 0;
            }

            // Gain approaches target by at most 0.05 up or 0.02 down per window: from 0.7 toward
            // 0.8 it goes to 0.75, then 0.8.
            float step = target > Gain ? Calibration.RaiseStep : Calibration.LowerStep;
            Gain = target > Gain ? Math.Min(target, Gain + step) : Math.Max(target, Gain - step);
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        private static double Median(List<double> values)
        {
            var copy = values.ToArray();
            Array.Sort(copy);
            int middle = copy.Length / 2;
            // Even counts average the two middle values.
            return copy.Length % 2 == 0 ? (copy[middle - 1] + copy[middle]) / 2 : copy[middle];
        }

        /// <summary>
        /// Tuning values: the dB deadband, gain hysteresis, confirmation counts, per-window step
        /// sizes and the offset between speech and reference.
        /// </summary>
        private static class Calibration
        {
            public const double DeadbandDb = 2;
            public const float HysteresisGain = 0.03f;
            public const int RaiseConfirmations = 2;
            public const int LowerConfirmations = 3;
            public const float RaiseStep = 0.05f;
            public const float LowerStep = 0.02f;
            public const double AnchorOffsetDb = 10;
        }
    }
}
