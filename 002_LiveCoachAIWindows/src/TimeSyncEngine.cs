/*
 * Keeps one process-wide clock and per-source latency and drift corrections, plus a calibrator
 * that feeds measurements back into them. TimeSyncEngine anchors a Unix-millisecond baseline to a
 * Stopwatch reading taken once, so every timestamp moves forward monotonically from that pair. A
 * source must be registered before any other per-source call, or those calls throw.
 * TimeDriftCalibrator stores each source's offset from local arrival time over a ten-minute
 * window. Every thirty seconds after Start it hands the median residual and a fitted slope to
 * ApplyDrift, which GetAdjustedTimestampMs then projects forward.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace LiveCoachAI.Windows;

/// <summary>Central monotonic timestamp authority. It is reset when the process starts, not per buffered audio chunk.</summary>
public static class TimeSyncEngine
{
    public const long TimeBucketSizeMs = 100;
    private static readonly long BaselineUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static readonly long BaselineStopwatchTicks = Stopwatch.GetTimestamp();
    private static readonly double MillisecondsPerTick = 1000.0 / Stopwatch.Frequency;
    /// <summary>
    /// Keys are stored lowercased and trimmed, and lookups ignore case, so "Mic" and "mic" share
    /// one state.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SourceClockState> Sources = new(StringComparer.OrdinalIgnoreCase);
    private sealed class SourceClockState
    {
        public SourceClockState(double minimumLatencyMs, double maximumLatencyMs, long driftAnchorTimestampMs, TimeOffsetProfile profile)
        {
            MinimumLatencyMs = minimumLatencyMs;
            MaximumLatencyMs = maximumLatencyMs;
            DriftAnchorTimestampMs = driftAnchorTimestampMs;
            Profile = profile;
        }

        /// <summary>
        /// Guards the mutable properties below; Profile is replaced whole under this lock rather
        /// than edited in place.
        /// </summary>
        public object SyncRoot { get; } = new();
        public double MinimumLatencyMs { get; set; }
        public double MaximumLatencyMs { get; set; }
        /// <summary>
        /// Start time for the drift projection in GetAdjustedTimestampMs; ApplyDrift resets it, so
        /// projected drift restarts from zero after each calibration.
        /// </summary>
        public long DriftAnchorTimestampMs { get; set; }
        public TimeOffsetProfile Profile { get; set; }
    }

    public static long BaselineTimestampMs => BaselineUnixMs;
    /// <summary>Returns the common system-time domain used by audio, transcript, and analyzer events.</summary>
    public static long GetTimestampMs() => BaselineUnixMs + GetMonotonicRawMs();

    /// <summary>High-resolution elapsed time since this process started. Use only within one process.</summary>
    public static long GetMonotonicRawMs()
        => (long)Math.Round((Stopwatch.GetTimestamp() - BaselineStopwatchTicks) * MillisecondsPerTick, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Calculates the authoritative corrected time for a source without allowing
    /// repeated calls to accumulate compensation.
    /// </summary>
    public static long GetAdjustedTimestampMs(string source)
    {
        var state = GetRequiredSource(source);
        var nowMs = GetTimestampMs();
        // Clamped at zero so an anchor set slightly after nowMs by another thread cannot produce
        // negative drift.
        var elapsedMinutesSinceMeasurement = Math.Max(0, (nowMs - state.DriftAnchorTimestampMs) / 60000.0);
        var driftProjectionMs = state.Profile.DriftRateMsPerMinute * elapsedMinutesSinceMeasurement;
        // Example: offset 40, correction 5, rate 2 ms/min and 3 minutes since the anchor give 40 +
        // 5 + 6 = 51 ms added. The result is computed from scratch each call, so nothing
        // accumulates.
        return nowMs + (long)Math.Round(state.Profile.EstimatedLatencyOffsetMs + state.Profile.DriftCorrectionMs + driftProjectionMs, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Integer division, so 1234 ms lands in bucket 12, shared with 1200 through 1299.
    /// </summary>
    public static long GetTimeBucket(long timestampMs) => timestampMs / TimeBucketSizeMs;

    public static void RegisterSource(string source, double minimumLatencyMs = 0, double maximumLatencyMs = 0, double? initialLatencyMs = null)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            throw new ArgumentException("Source is required.", nameof(source));
        }
        // Both bounds of zero are allowed; every later clamp then pins the latency offset to zero.
        if (minimumLatencyMs < 0 || maximumLatencyMs < minimumLatencyMs)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumLatencyMs));
        }

        var normalizedSource = source.Trim().ToLowerInvariant();
        // With no initial value the midpoint is used, e.g. bounds 20 and 80 give 50; an explicit
        // value outside the bounds is clamped.
        var initial = Math.Clamp(initialLatencyMs ?? (minimumLatencyMs + maximumLatencyMs) / 2.0, minimumLatencyMs, maximumLatencyMs);
        Sources.AddOrUpdate(
            normalizedSource,
            _ => new SourceClockState(
                minimumLatencyMs,
                maximumLatencyMs,
                GetTimestampMs(),
                new TimeOffsetProfile(normalizedSource, initial, 0, 0, GetTimestampMs(), 0)),
            (_, existing) =>
            {
                lock (existing.SyncRoot)
                {
                    existing.MinimumLatencyMs = minimumLatencyMs;
                    existing.MaximumLatencyMs = maximumLatencyMs;
                    existing.Profile = existing.Profile with
                    {
                        EstimatedLatencyOffsetMs = Math.Clamp(existing.Profile.EstimatedLatencyOffsetMs, minimumLatencyMs, maximumLatencyMs),
                        LastUpdatedTimestampMs = GetTimestampMs()
                    };
                }

                return existing;
            });
    }

    /// <summary>Adds an observed source latency measurement without applying it inside the audio callback.</summary>
    public static void ReportObservedLatency(string source, double latencyMs)
    {
        var state = GetRequiredSource(source);
        lock (state.SyncRoot)
        {
            var bounded = Math.Clamp(latencyMs, state.MinimumLatencyMs, state.MaximumLatencyMs);
            // The first sample replaces the registration guess. Later ones blend 80/20, e.g. 50
            // and a clamped 100 give 60.
            var smoothedOffset = state.Profile.SampleCount == 0
                ? bounded
                : state.Profile.EstimatedLatencyOffsetMs * 0.8 + bounded * 0.2;
            state.Profile = state.Profile with
            {
                EstimatedLatencyOffsetMs = smoothedOffset,
                LastUpdatedTimestampMs = GetTimestampMs(),
                SampleCount = state.Profile.SampleCount + 1
            };
        }
    }

    public static TimeOffsetProfile GetProfile(string source)
    {
        var state = GetRequiredSource(source);
        lock (state.SyncRoot)
        {
            return state.Profile;
        }
    }

    /// <summary>
    /// Sorted ordinally so calibration visits sources in a stable order.
    /// </summary>
    internal static IReadOnlyList<string> GetRegisteredSources() => Sources.Keys.OrderBy(source => source, StringComparer.Ordinal).ToArray();

    internal static void ApplyDrift(string source, double driftCorrectionMs, double driftRateMsPerMinute, long sampleCount)
    {
        var state = GetRequiredSource(source);
        lock (state.SyncRoot)
        {
            // Moves the stored correction toward the new target by at most 25 ms per call: current
            // 10 and target 60 become 35, not 60.
            var boundedCorrection = Math.Clamp(driftCorrectionMs - state.Profile.DriftCorrectionMs, -25, 25);
            state.Profile = state.Profile with
            {
                DriftCorrectionMs = state.Profile.DriftCorrectionMs + boundedCorrection,
                DriftRateMsPerMinute = Math.Clamp(driftRateMsPerMinute, -100, 100),
                LastUpdatedTimestampMs = GetTimestampMs(),
                SampleCount = Math.Max(state.Profile.SampleCount, sampleCount)
            };
            state.DriftAnchorTimestampMs = state.Profile.LastUpdatedTimestampMs;
        }
    }

    private static SourceClockState GetRequiredSource(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            throw new ArgumentException("Source is required.", nameof(source));
        }

        // The dictionary comparer ignores case, so trimming is enough to match the lowercased key.
        return Sources.TryGetValue(source.Trim(), out var state)
            ? state
            : throw new InvalidOperationException($"Time source '{source}' is not registered. Call TimeSyncEngine.RegisterSource first.");
    }
}

/// <summary>
/// Measures arrival stability and applies only small bounded per-source offsets.
/// </summary>
public sealed class TimeDriftCalibrator : IDisposable
{
    private static readonly TimeSpan CalibrationInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Ten minutes; older observations are pruned only when Record runs for that source.
    /// </summary>
    private static readonly long ObservationWindowMs = 10 * 60 * 1000;
    private readonly System.Threading.Timer calibrationTimer;
    private readonly object syncRoot = new();
    private readonly Dictionary<string, List<TimeObservation>> observations = new(StringComparer.OrdinalIgnoreCase);
    private bool started;
    private bool disposed;

    private sealed record TimeObservation(long ArrivalTimestampMs, double ObservedOffsetMs);

    public TimeDriftCalibrator()
    {
        // Created with infinite due time and period, so nothing fires until Start sets the
        // 30-second schedule.
        calibrationTimer = new System.Threading.Timer(_ => CalculateDrift(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (started)
        {
            return;
        }

        started = true;
        calibrationTimer.Change(CalibrationInterval, CalibrationInterval);
    }

    /// <summary>Records how a source timestamp differs from local arrival time. Do not call this from an audio callback.</summary>
    public void Record(string source, long timestampMs)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Called only for its check: an unregistered source throws here before anything is stored.
        TimeSyncEngine.GetProfile(source);
        var arrivalMs = TimeSyncEngine.GetTimestampMs();
        lock (syncRoot)
        {
            if (!observations.TryGetValue(source, out var samples))
            {
                samples = [];
                observations[source] = samples;
            }

            // Offset is source time minus local arrival time, e.g. a stamp of 1000 arriving at
            // 1030 records -30.
            samples.Add(new TimeObservation(arrivalMs, timestampMs - arrivalMs));
            var oldestAllowed = arrivalMs - ObservationWindowMs;
            samples.RemoveAll(item => item.ArrivalTimestampMs < oldestAllowed);
        }
    }

    public void CalculateDrift()
    {
        if (disposed)
        {
            return;
        }

        Dictionary<string, TimeObservation[]> copies;
        lock (syncRoot)
        {
            // Copies the lists under the lock so Record can keep adding while the statistics run
            // without holding it.
            copies = observations.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
        }

        foreach (var source in TimeSyncEngine.GetRegisteredSources())
        {
            // Sources registered but never recorded keep their current drift values.
            if (!copies.TryGetValue(source, out var samples) || samples.Length == 0)
            {
                continue;
            }

            var expectedOffset = TimeSyncEngine.GetProfile(source).EstimatedLatencyOffsetMs;
            // Residuals are measured against the current latency estimate and sorted because
            // Median reads positions directly.
            var residuals = samples
                .Select(sample => sample.ObservedOffsetMs - expectedOffset)
                .Order()
                .ToArray();
            var medianResidual = Median(residuals);
            var slopePerMinute = CalculateSlopeMsPerMinute(samples, expectedOffset);
            TimeSyncEngine.ApplyDrift(source, medianResidual, slopePerMinute, samples.Length);
        }
    }

    public TimeOffsetProfile GetProfile(string source) => TimeSyncEngine.GetProfile(source);

    private static double CalculateSlopeMsPerMinute(IReadOnlyList<TimeObservation> samples, double expectedOffset)
    {
        // Fewer than three points give no slope, so ApplyDrift sets the rate to zero.
        if (samples.Count < 3)
        {
            return 0;
        }

        // X is minutes since the first sample, which keeps values small; the result is an ordinary
        // least-squares slope of residual over time.
        var origin = samples[0].ArrivalTimestampMs;
        var meanX = samples.Average(sample => (sample.ArrivalTimestampMs - origin) / 60000.0);
        var meanY = samples.Average(sample => sample.ObservedOffsetMs - expectedOffset);
        double numerator = 0;
        double denominator = 0;
        foreach (var sample in samples)
        {
            var x = (sample.ArrivalTimestampMs - origin) / 60000.0;
            var y = sample.ObservedOffsetMs - expectedOffset;
            numerator += (x - meanX) * (y - meanY);
            denominator += (x - meanX) * (x - meanX);
        }

        // A zero spread in x, when every sample shares one arrival time, returns zero instead of
        // dividing by zero.
        return denominator <= double.Epsilon ? 0 : numerator / denominator;
    }

    private static double Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        var middle = values.Count / 2;
        // Expects sorted input; for [1, 3, 5, 7] it averages 3 and 5 into 4.
        return values.Count % 2 == 0 ? (values[middle - 1] + values[middle]) / 2 : values[middle];
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The timer callback checks this flag, so a tick already queued returns without
        // calculating.
        disposed = true;
        started = false;
        calibrationTimer.Dispose();
    }
}
