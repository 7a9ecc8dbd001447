/*
 * Defines two immutable records with value equality, carrying aggregated frame and audio measures
 * and per-metric deltas.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// Averages and the maximum are nullable, so a missing value stays distinct from zero.
/// </summary>
internal sealed record VisionFeatureSummary(
    int ScreenshotCount,
    int HeartbeatCount,
    double? AverageMotionLevel,
    double? MaxMotionLevel,
    double? AverageBrightness,
    int FrozenFrameCount,
    int StaticFrameCount,
    int DarkFrameCount,
    int MotionEventCount,
    double? AverageAudioRms,
    double? AverageAudioSilenceRatio);

/// <summary>
/// Each delta is nullable, so either side can be absent on its own.
/// </summary>
internal sealed record VisionEventCorrelation(
    int? ViewerDeltaBefore,
    int? ViewerDeltaAfter,
    int? CommentDeltaBefore,
    int? CommentDeltaAfter,
    int? LikeDeltaBefore,
    int? LikeDeltaAfter,
    int? GiftDeltaBefore,
    int? GiftDeltaAfter);
