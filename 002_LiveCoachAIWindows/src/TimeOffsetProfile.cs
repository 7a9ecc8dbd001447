/*
 * Immutable value record grouping one source's timing offsets, drift rate, update time and sample
 * count.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// No validation: any values, including negatives, are accepted.
/// </summary>
public sealed record TimeOffsetProfile(
    string Source,
    double EstimatedLatencyOffsetMs,
    double DriftCorrectionMs,
    double DriftRateMsPerMinute,
    long LastUpdatedTimestampMs,
    long SampleCount
)
{
}
