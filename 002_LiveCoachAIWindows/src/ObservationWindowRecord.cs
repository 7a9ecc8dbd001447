/*
 * Describes one time window of collected observations as a JSON record: its bounds, the first,
 * last and creation timestamps, a readiness flag, per-kind counts, and the lists of signal frames,
 * heartbeats, audio segments, transcripts and screenshots, each under a fixed camelCase name.
 */
using System.Text.Json.Serialization;

namespace LiveCoachAI.Windows;

/// <summary>
/// The count fields are separate constructor arguments, so nothing in the record keeps them equal
/// to the list lengths; whoever builds it must set both, and a with-expression that replaces a list
/// leaves the counts unchanged.
/// </summary>
internal sealed record ObservationWindowRecord(
    [property: JsonPropertyName("windowStartMs")] long WindowStartMs,
    [property: JsonPropertyName("windowEndMs")] long WindowEndMs,
    [property: JsonPropertyName("firstTimestampMs")] long FirstTimestampMs,
    [property: JsonPropertyName("lastTimestampMs")] long LastTimestampMs,
    [property: JsonPropertyName("createdTimestampMs")] long CreatedTimestampMs,
    [property: JsonPropertyName("recordCount")] int RecordCount,
    [property: JsonPropertyName("isAnalysisReady")] bool IsAnalysisReady,
    [property: JsonPropertyName("signalFrameCount")] int SignalFrameCount,
    [property: JsonPropertyName("audioSegmentCount")] int AudioSegmentCount,
    [property: JsonPropertyName("audioTranscriptCount")] int AudioTranscriptCount,
    [property: JsonPropertyName("screenshotCount")] int ScreenshotCount,
    [property: JsonPropertyName("matchedAudioPairCount")] int MatchedAudioPairCount,
    [property: JsonPropertyName("orphanAudioSegmentCount")] int OrphanAudioSegmentCount,
    [property: JsonPropertyName("orphanAudioTranscriptCount")] int OrphanAudioTranscriptCount,
    [property: JsonPropertyName("signalFrames")] IReadOnlyList<ObservationSignalFrame> SignalFrames,
    [property: JsonPropertyName("heartbeats")] IReadOnlyList<ObservationHeartbeat> Heartbeats,
    [property: JsonPropertyName("audioSegments")] IReadOnlyList<ObservationAudioSegment> AudioSegments,
    [property: JsonPropertyName("audioTranscripts")] IReadOnlyList<ObservationAudioTranscript> AudioTranscripts,
    [property: JsonPropertyName("screenshots")] IReadOnlyList<ObservationScreenshot> Screenshots);
