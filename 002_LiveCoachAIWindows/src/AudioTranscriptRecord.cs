/*
 * Defines an immutable record for one transcribed audio segment: capture metadata and signal
 * statistics, transcription outcome and speaker-role attribution. FromSegment builds it by joining
 * a segment record with a transcription result.
 */
namespace LiveCoachAI.Windows;

internal sealed record AudioTranscriptRecord
{
    /// <summary>
    /// The "microphone" default applies only when a record is built without setting Source;
    /// FromSegment always overwrites it with segment.Source.
    /// </summary>
    public string Source { get; init; } = "microphone";

    public string SegmentId { get; init; } = "";

    public long SegmentStartTimestampMs { get; init; }

    public long SegmentEndTimestampMs { get; init; }

    /// <summary>
    /// Copied as is from segment.DurationMs rather than computed as end minus start, so it need not
    /// equal that difference.
    /// </summary>
    public long SegmentDurationMs { get; init; }

    public string WavPath { get; init; } = "";

    public int SampleRate { get; init; }

    public int Channels { get; init; }

    public int BitsPerSample { get; init; }

    public double RmsVolume { get; init; }

    public double PeakVolume { get; init; }

    public double SilenceRatio { get; init; }

    public double ClippingRatio { get; init; }

    public string CaptureQuality { get; init; } = "normal";

    public string TranscriptText { get; init; } = "";

    /// <summary>
    /// "Pending" stays only for records built directly; FromSegment replaces it with result.Status.
    /// </summary>
    public string TranscriptStatus { get; init; } = "Pending";

    public long TranscriptLatencyMs { get; init; }

    public string TranscriptLanguage { get; init; } = "";

    public string TranscriptError { get; init; } = "";

    public string TranscriptEngine { get; init; } = "";

    public string SpeakerRole { get; init; } = "";

    /// <summary>
    /// Nullable so that a missing score differs from a score of zero; FromSegment leaves this and
    /// VoiceprintSimilarity null.
    /// </summary>
    public double? SpeakerRoleConfidence { get; init; }

    public double? VoiceprintSimilarity { get; init; }

    public string SpeakerRoleReason { get; init; } = "";

    public long CompletedTimestampMs { get; init; }

    /// <summary>
    /// FromSegment never sets the four speaker-role fields, so they keep empty strings and null;
    /// because properties are init-only, filling them later needs a with expression, which yields a
    /// new record.
    /// </summary>
    public static AudioTranscriptRecord FromSegment(
        AudioSegmentRecord segment,
        AudioTranscriptionResult result,
        long completedTimestampMs)
    {
        return new AudioTranscriptRecord
        {
            Source = segment.Source,
            SegmentId = segment.SegmentId,
            SegmentStartTimestampMs = segment.StartTimestampMs,
            SegmentEndTimestampMs = segment.EndTimestampMs,
            SegmentDurationMs = segment.DurationMs,
            WavPath = segment.WavPath,
            SampleRate = segment.SampleRate,
            Channels = segment.Channels,
            BitsPerSample = segment.BitsPerSample,
            RmsVolume = segment.RmsVolume,
            PeakVolume = segment.PeakVolume,
            SilenceRatio = segment.SilenceRatio,
            ClippingRatio = segment.ClippingRatio,
            CaptureQuality = segment.CaptureQuality,
            TranscriptText = result.Text,
            TranscriptStatus = result.Status,
            TranscriptLatencyMs = result.LatencyMs,
            TranscriptLanguage = result.Language,
            TranscriptError = result.Error,
            TranscriptEngine = result.Engine,
            CompletedTimestampMs = completedTimestampMs
        };
    }
}
