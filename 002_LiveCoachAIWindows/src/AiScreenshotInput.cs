/*
 * Immutable record describing one screenshot with its timestamp, trigger, file path, and optional
 * size and frame measurements.
 */
namespace LiveCoachAI.Windows;

internal sealed record AiScreenshotInput(
    long TimestampMs,
    string Type,
    string TriggerReason,
    string ImagePath,
    int? OffsetSeconds,
    double? SizeKb,
    long? CompressedSizeBytes,
    string CompressionStatus,
    double? MotionLevel,
    double? Brightness,
    bool? IsFrozen,
    string CaptureQuality);
