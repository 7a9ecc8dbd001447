/*
 * Immutable record of optional audio level measurements plus a capture-quality string.
 */
namespace LiveCoachAI.Windows;

internal sealed record AiAudioQuality(
    double? RmsVolume,
    double? PeakVolume,
    double? SilenceRatio,
    double? ClippingRatio,
    string CaptureQuality);
