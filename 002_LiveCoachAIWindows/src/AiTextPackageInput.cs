/*
 * Immutable records carry a timestamped text package and summaries of which inputs were missing
 * and how many were counted; they hold data with no logic.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveCoachAI.Windows;

/// <summary>
/// Start and End are nullable, allowing a package without a bounding time.
/// </summary>
internal sealed record AiTextPackageInput(
    long? Start,
    long? End,
    IReadOnlyList<AiTextItemInput> Items);

internal sealed record AiTextItemInput(long TimestampMs, string Source, string SourceType, string Content);

/// <summary>
/// System.Text.Json reads and writes these as text and timestamp_ms; a missing timestamp becomes
/// null.
/// </summary>
internal sealed record CommentEventMetadata(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("timestamp_ms")] long? TimestampMs);

internal sealed record AiPackageMetadata(
    bool MissingLiveMetrics,
    bool MissingAudio,
    bool MissingText,
    bool MissingScreenshots,
    IReadOnlyList<int> FailedScreenshotOffsets,
    bool VisualUnstable,
    int RecordCount,
    int OrphanAudioSegmentCount,
    int OrphanAudioTranscriptCount);

internal sealed record AiInputCompleteness(
    int SignalFrameCount,
    int ScreenshotCount,
    int AudioSegmentCount,
    int AudioTranscriptCount,
    int MatchedAudioPairCount,
    int OrphanAudioSegmentCount,
    int OrphanAudioTranscriptCount);
