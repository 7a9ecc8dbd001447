/*
 * Immutable verdict on closing an audio segment, with its reason and timings.
 */
namespace LiveCoachAI.Windows;

internal sealed record AudioSegmentationDecision(
    bool ShouldClose,
    string Reason,
    bool IsSpeechLike,
    long SegmentDurationMs,
    long TrailingQuietMs);
