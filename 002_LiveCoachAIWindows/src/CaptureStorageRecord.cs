/*
 * Holds one captured signal as an immutable data record: timing and drift fields, screenshot
 * details, an audio segment with its transcript and speaker role, live-room counts, and free-form
 * metadata. Nearly all fields are nullable, so a record can carry only the group it has and leave
 * the rest null.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text.Json;
using ScreenCaptureRect = System.Drawing.Rectangle;

namespace LiveCoachAI.Windows;

/// <summary>
/// As a record it gets value equality, but CommentItems and SignalMetadata are compared by
/// reference. Two records with equal contents in separate collections are therefore not equal.
/// </summary>
internal sealed record CaptureStorageRecord
{
    public long TimestampMs { get; init; }
    public long TimeBucket { get; init; }
    /// <summary>
    /// Source and Type default to an empty string rather than null when no initializer sets them.
    /// </summary>
    public string Source { get; init; } = "";
    public string Type { get; init; } = "";
    public long RawTimestampMs { get; init; }
    public double LatencyOffsetMs { get; init; }
    public double DriftCorrectionMs { get; init; }
    public double DriftRateMsPerMinute { get; init; }
    /// <summary>
    /// Null here means the value was not set, which is distinct from 0 or false.
    /// </summary>
    public double? MotionLevel { get; init; }
    public double? Brightness { get; init; }
    public bool? IsFrozen { get; init; }
    public string? CaptureQuality { get; init; }
    public string? TriggerReason { get; init; }
    public string? ImagePath { get; init; }
    public long? ScreenshotWindowStartMs { get; init; }
    public long? ScreenshotWindowEndMs { get; init; }
    public int? ScreenshotOffsetSeconds { get; init; }
    public long? ScreenshotCompressedSizeBytes { get; init; }
    public string? ScreenshotCompressionStatus { get; init; }
    public long? AudioStartTimestampMs { get; init; }
    public string? AudioSegmentId { get; init; }
    public long? AudioEndTimestampMs { get; init; }
    public long? AudioDurationMs { get; init; }
    public string? AudioWavPath { get; init; }
    public double? AudioRmsVolume { get; init; }
    public double? AudioPeakVolume { get; init; }
    public double? AudioSilenceRatio { get; init; }
    public double? AudioClippingRatio { get; init; }
    public int? AudioSampleRate { get; init; }
    public int? AudioChannels { get; init; }
    public int? AudioBitsPerSample { get; init; }
    public string? AudioCaptureQuality { get; init; }
    public string? TranscriptText { get; init; }
    public string? TranscriptStatus { get; init; }
    public long? TranscriptLatencyMs { get; init; }
    public string? TranscriptLanguage { get; init; }
    public string? TranscriptError { get; init; }
    public string? TranscriptEngine { get; init; }
    public string? AudioSpeakerRole { get; init; }
    public double? AudioSpeakerRoleConfidence { get; init; }
    public double? AudioVoiceprintSimilarity { get; init; }
    public string? AudioSpeakerRoleReason { get; init; }
    public int? ViewerCount { get; init; }
    public int? CommentCount { get; init; }
    /// <summary>
    /// A with-expression copies this reference, not the list, so the copies share one list.
    /// </summary>
    public IReadOnlyList<string>? CommentItems { get; init; }
    public int? LikeCount { get; init; }
    public int? GiftCount { get; init; }
    public string? LiveStatus { get; init; }
    public string? SourceType { get; init; }
    /// <summary>
    /// The property is init-only, but the dictionary itself stays mutable. Changes to it are seen
    /// by every record copy that shares it.
    /// </summary>
    public Dictionary<string, string>? SignalMetadata { get; init; }
}
