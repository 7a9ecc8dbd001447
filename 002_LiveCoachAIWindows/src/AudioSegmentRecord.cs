/*
 * Describes one captured audio segment: its timing, WAV file and format, level measurements, and
 * its transcription outcome, which starts as Pending with no transcript.
 */
namespace LiveCoachAI.Windows;

internal sealed record AudioSegmentRecord
{
    public string Source { get; init; } = "microphone";
    /// <summary>
    /// Computed on every read rather than stored, so a copy made with a different Source,
    /// StartTimestampMs or WavPath gets a different id.
    /// </summary>
    public string SegmentId => AudioSegmentIds.From(Source, StartTimestampMs, WavPath);
    public long StartTimestampMs { get; init; }
    public long EndTimestampMs { get; init; }
    public long DurationMs { get; init; }
    public string WavPath { get; init; } = "";
    public int SampleRate { get; init; }
    public int Channels { get; init; }
    public int BitsPerSample { get; init; }
    public double RmsVolume { get; init; }
    public double PeakVolume { get; init; }
    public double SilenceRatio { get; init; }
    public double ClippingRatio { get; init; }
    public string CaptureQuality { get; init; } = "normal";
    public string TranscriptStatus { get; init; } = "Pending";
    /// <summary>
    /// Null means the value is unset, and a newly created record leaves all five unset.
    /// </summary>
    public long? TranscriptLatencyMs { get; init; }
    public string? TranscriptLanguage { get; init; }
    public string? TranscriptText { get; init; }
    public string? TranscriptError { get; init; }
    public string? TranscriptEngine { get; init; }
}
