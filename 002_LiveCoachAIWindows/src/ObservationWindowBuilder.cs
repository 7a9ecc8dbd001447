/*
 * Timeline records arrive through Record, are bucketed by window start under one lock, and each
 * window is flushed to the output file when the largest timestamp seen so far passes its end plus
 * the grace period. The constructor rebuilds state from the tails of both files: it reads the last
 * written window end from the output, then replays the timeline through Record. WriteWindow sorts
 * a window's records by Type into typed arrays, builds the counts and readiness flag, and appends
 * one JSON line. The fields open, writtenUntilMs and lastSeenMs are shared under sync, and Dispose
 * flushes whatever is still open.
 */
using System.Text.Json;

namespace LiveCoachAI.Windows;

/// <summary>
/// Groups written timeline records into 30 s windows on a fixed grid and appends each finished
/// window as one ObservationWindowRecord line to observation_windows.jsonl. A window is finished
/// once a record 15 s past its end arrives (transcripts come late), or on Dispose. Audio segments
/// and transcripts are paired by SegmentId; a paired segment carries its transcript's fields.
/// </summary>
internal sealed class ObservationWindowBuilder : IDisposable
{
    public const long WindowMs = 30_000;
    private const long CloseGraceMs = 15_000;
    /// <summary>
    /// Recovery reads only the last 1 MiB of each file.
    /// </summary>
    private const long RecoveryTailBytes = 1 << 20;

    private readonly object sync = new();
    /// <summary>
    /// The keys are window starts in ms. The dictionary is sorted, so windows that close together
    /// are written in ascending start order.
    /// </summary>
    private readonly SortedDictionary<long, List<CaptureStorageRecord>> open = new();
    /// <summary>
    /// The end of the latest window already written. Records whose window ends at or before this
    /// point are dropped.
    /// </summary>
    private long writtenUntilMs;
    /// <summary>
    /// The largest record timestamp seen. Windows close on data time, not wall-clock time, so a
    /// window stays open until later records arrive or Dispose runs.
    /// </summary>
    private long lastSeenMs;
    private bool disposed;

    public ObservationWindowBuilder(string capturesRoot, string timelinePath)
    {
        OutputPath = Path.Combine(capturesRoot, "observation_windows.jsonl");
        // Lines that fail to parse count as 0. DefaultIfEmpty keeps Max from throwing when the
        // output file is missing or empty.
        writtenUntilMs = ReadTail(OutputPath).Select(line => Parse<WindowEnd>(line)?.WindowEndMs ?? 0).DefaultIfEmpty(0).Max();
        // Records a previous run wrote to the timeline after its last written window are grouped
        // again, so a crash loses no window.
        foreach (var line in ReadTail(timelinePath))
        {
            // Replay goes through Record, so timeline records for windows already written are
            // skipped, and replaying alone can close windows.
            if (Parse<CaptureStorageRecord>(line) is { } record) Record(record);
        }
    }

    public string OutputPath { get; }

    /// <summary>
    /// For example, 65_000 maps to 60_000.
    /// </summary>
    public static long WindowStartOf(long timestampMs) => timestampMs - timestampMs % WindowMs;

    public void Record(CaptureStorageRecord record)
    {
        lock (sync)
        {
            var start = WindowStartOf(record.TimestampMs);
            // A record for a window already written stays in the timeline only.
            if (disposed || start + WindowMs <= writtenUntilMs) return;
            if (!open.TryGetValue(start, out var records)) open[start] = records = new List<CaptureStorageRecord>();
            records.Add(record);
            lastSeenMs = Math.Max(lastSeenMs, record.TimestampMs);
            // A window starting at 0 closes once any record at or after 45_000 has been seen. The
            // keys are copied to an array first because WriteWindow removes entries from open.
            foreach (var finished in open.Keys.Where(key => key + WindowMs + CloseGraceMs <= lastSeenMs).ToArray())
            {
                WriteWindow(finished);
            }
        }
    }

    private void WriteWindow(long start)
    {
        // A list exists only after a record is added, so records is never empty, and after sorting
        // records[0] and records[^1] are the first and last timestamps.
        var records = open[start].OrderBy(record => record.TimestampMs).ToArray();
        open.Remove(start);
        writtenUntilMs = Math.Max(writtenUntilMs, start + WindowMs);

        var signalFrames = records.Where(record => record.Type == "signal_frame").Select(record => new ObservationSignalFrame(
            record.TimestampMs, record.TimeBucket, record.Source, record.SourceType ?? "", record.ViewerCount, record.CommentCount,
            record.CommentItems ?? Array.Empty<string>(), record.LikeCount, record.GiftCount, record.LiveStatus,
            record.SignalMetadata ?? new Dictionary<string, string>())).ToArray();
        var heartbeats = records.Where(record => record.Type == "heartbeat").Select(record => new ObservationHeartbeat(
            record.TimestampMs, record.TimeBucket, record.Source, record.MotionLevel, record.Brightness, record.IsFrozen,
            record.CaptureQuality ?? "")).ToArray();
        var screenshots = records.Where(record => record.Type is "archive" or "event" && !string.IsNullOrEmpty(record.ImagePath)).Select(record =>
            new ObservationScreenshot(record.TimestampMs, record.TimeBucket, record.Type, record.TriggerReason ?? "", record.ImagePath!,
                record.ScreenshotOffsetSeconds, record.ScreenshotCompressedSizeBytes, record.ScreenshotCompressionStatus ?? "")).ToArray();
        var transcriptRecords = records.Where(record => record.Type == "audio_transcript").ToArray();
        var segmentRecords = records.Where(record => record.Type == "audio_segment").ToArray();
        // If several transcripts share a segment id, the latest one wins. Records with a null id
        // are grouped under "".
        var transcriptsById = transcriptRecords.GroupBy(record => record.AudioSegmentId ?? "").ToDictionary(group => group.Key, group => group.Last());
        var segmentIds = new HashSet<string>(segmentRecords.Select(record => record.AudioSegmentId ?? ""));

        var segments = segmentRecords.Select(segment =>
        {
            // A segment with no transcript in the same window keeps its own transcript fields.
            var textSource = transcriptsById.TryGetValue(segment.AudioSegmentId ?? "", out var transcript) ? transcript : segment;
            return new ObservationAudioSegment(segment.TimestampMs, segment.TimeBucket, segment.AudioSegmentId ?? "",
                segment.AudioStartTimestampMs, segment.AudioEndTimestampMs, segment.AudioDurationMs, segment.AudioWavPath ?? "",
                segment.AudioRmsVolume, segment.AudioPeakVolume, segment.AudioSilenceRatio, segment.AudioClippingRatio,
                segment.AudioCaptureQuality ?? "", textSource.TranscriptStatus ?? "", textSource.TranscriptLatencyMs, textSource.TranscriptLanguage ?? "",
                textSource.TranscriptText ?? "", textSource.TranscriptError ?? "", textSource.TranscriptEngine ?? "", textSource.AudioSpeakerRole ?? "",
                textSource.AudioSpeakerRoleConfidence, textSource.AudioVoiceprintSimilarity, textSource.AudioSpeakerRoleReason ?? "");
        }).ToArray();
        var transcripts = transcriptRecords.Select(record => new ObservationAudioTranscript(record.TimestampMs, record.TimeBucket,
            record.AudioSegmentId ?? "", record.Source, record.TranscriptText ?? "", record.TranscriptStatus ?? "", record.TranscriptLatencyMs,
            record.TranscriptLanguage ?? "", record.TranscriptError ?? "", record.TranscriptEngine ?? "", record.AudioSpeakerRole ?? "",
            record.AudioSpeakerRoleConfidence, record.AudioVoiceprintSimilarity, record.AudioSpeakerRoleReason ?? "")).ToArray();
        // The record counts matched segments, segments without a transcript, and transcripts whose
        // id has no segment in this window.
        var matched = segmentRecords.Count(record => transcriptsById.ContainsKey(record.AudioSegmentId ?? ""));

        // Ready means the whole window was seen and it holds something to analyse.
        var complete = start + WindowMs <= lastSeenMs;
        // Windows flushed by Record always have lastSeenMs past their end. Windows flushed by
        // Dispose may not, so they are marked not ready.
        var window = new ObservationWindowRecord(start, start + WindowMs, records[0].TimestampMs, records[^1].TimestampMs,
            TimeSyncEngine.GetTimestampMs(), records.Length, complete && (screenshots.Length > 0 || transcripts.Length > 0 || signalFrames.Length > 0),
            signalFrames.Length, segments.Length, transcripts.Length, screenshots.Length, matched, segments.Length - matched,
            transcriptRecords.Count(record => !segmentIds.Contains(record.AudioSegmentId ?? "")),
            signalFrames, heartbeats, segments, transcripts, screenshots);
        Directory.CreateDirectory(Path.GetDirectoryName(OutputPath)!);
        File.AppendAllText(OutputPath, JsonSerializer.Serialize(window, CaptureStorage.JsonOptions) + Environment.NewLine);
    }

    private static IEnumerable<string> ReadTail(string path)
    {
        if (!File.Exists(path)) return Array.Empty<string>();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // When the seek lands inside the file, the first line read is likely cut off, so it is
        // skipped.
        var skipPartialLine = stream.Length > RecoveryTailBytes;
        stream.Seek(Math.Max(0, stream.Length - RecoveryTailBytes), SeekOrigin.Begin);
        using var reader = new StreamReader(stream);
        var lines = new List<string>();
        if (skipPartialLine) reader.ReadLine();
        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            if (!string.IsNullOrWhiteSpace(line)) lines.Add(line);
        }
        return lines;
    }

    internal static T? Parse<T>(string line) where T : class
    {
        try
        {
            // A malformed line yields null, and callers skip it.
            return JsonSerializer.Deserialize<T>(line, CaptureStorage.JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only windowEndMs is read from each output line.
    /// </summary>
    private sealed record WindowEnd(long WindowEndMs);

    /// <summary>
    /// Writes every open window; the last one is usually partial and so not analysis-ready.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            // The keys are copied because WriteWindow removes each window it writes. After Dispose
            // sets disposed, Record ignores any further input.
            foreach (var start in open.Keys.ToArray()) WriteWindow(start);
            disposed = true;
        }
    }
}
