/*
 * Immutable positional records hold observation data: heartbeats, audio segments, screenshots and
 * transcripts. Each pairs a millisecond timestamp with a TimeBucket. As C# records they compare by
 * value. Any linking by SegmentId is left to the code that fills them.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// Motion level, brightness and the frozen flag are nullable, so a heartbeat can carry a capture
/// quality without these measurements.
/// </summary>
internal sealed record ObservationHeartbeat(
    long TimestampMs,
    long TimeBucket,
    string Source,
    double? MotionLevel,
    double? Brightness,
    bool? IsFrozen,
    string CaptureQuality);

/// <summary>
/// Carries capture metrics alongside transcript and speaker-role fields. Start, end and duration
/// are each nullable, and nothing here checks that they agree.
/// </summary>
internal sealed record ObservationAudioSegment(
    long TimestampMs,
    long TimeBucket,
    string SegmentId,
    long? StartTimestampMs,
    long? EndTimestampMs,
    long? DurationMs,
    string WavPath,
    double? RmsVolume,
    double? PeakVolume,
    double? SilenceRatio,
    double? ClippingRatio,
    string CaptureQuality,
    string TranscriptStatus,
    long? TranscriptLatencyMs,
    string TranscriptLanguage,
    string TranscriptText,
    string TranscriptError,
    string TranscriptEngine,
    string SpeakerRole,
    double? SpeakerRoleConfidence,
    double? VoiceprintSimilarity,
    string SpeakerRoleReason);

/// <summary>
/// A stored screenshot of an observation window; Type is "archive" or "event".
/// </summary>
internal sealed record ObservationScreenshot(
    long TimestampMs,
    long TimeBucket,
    string Type,
    string TriggerReason,
    string ImagePath,
    int? OffsetSeconds,
    long? CompressedSizeBytes,
    string CompressionStatus);

/// <summary>
/// A transcript of an observation window, keyed to its audio segment by SegmentId.
/// </summary>
internal sealed record ObservationAudioTranscript(
    long TimestampMs,
    long TimeBucket,
    string SegmentId,
    string Source,
    string Text,
    string Status,
    long? LatencyMs,
    string Language,
    string Error,
    string Engine,
    string SpeakerRole,
    double? SpeakerRoleConfidence,
    double? VoiceprintSimilarity,
    string SpeakerRoleReason);
