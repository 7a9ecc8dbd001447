using System.Collections.Concurrent;
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal sealed record AudioTranscriptionResult(string Text, string Status, long LatencyMs, string Language, string Error, string Engine);

internal interface IAudioTranscriber
{
    Task<AudioTranscriptionResult> TranscribeAsync(AudioSegmentRecord segment, string absoluteWavPath, CancellationToken cancellationToken);
}

/// <summary>
/// Transcribes recorded segments one at a time on a worker: local speech gate, then the engine
/// (local Whisper when LIVECOACH_WHISPER_EXE and LIVECOACH_WHISPER_MODEL are set, else the mock),
/// then the hallucination filter. Each result is appended to audio/transcripts.jsonl and raised.
/// </summary>
internal sealed class AudioTranscriptionService : IDisposable
{
    private readonly string capturesRoot;
    private readonly string transcriptsPath;
    private readonly IAudioTranscriber transcriber;
    private readonly BlockingCollection<AudioSegmentRecord> queue = new();
    private readonly CancellationTokenSource cancellation = new();
    private readonly Task worker;
    private int pendingCount;

    public AudioTranscriptionService(string capturesRoot)
    {
        this.capturesRoot = capturesRoot;
        transcriptsPath = Path.Combine(capturesRoot, "audio", "transcripts.jsonl");
        transcriber = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("LIVECOACH_WHISPER_EXE")) ||
            string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("LIVECOACH_WHISPER_MODEL"))
                ? new MockTranscriber()
                : new WhisperTranscriber();
        worker = Task.Run(RunAsync);
    }

    /// <summary>Segments queued or being transcribed.</summary>
    public int PendingCount => Volatile.Read(ref pendingCount);

    public event Action<AudioTranscriptRecord>? TranscriptRecorded;

    public void Enqueue(AudioSegmentRecord record)
    {
        if (queue.IsAddingCompleted)
        {
            return;
        }

        Interlocked.Increment(ref pendingCount);
        queue.Add(record);
    }

    private async Task RunAsync()
    {
        try
        {
            foreach (var segment in queue.GetConsumingEnumerable(cancellation.Token))
            {
                try
                {
                    await TranscribeAsync(segment).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    LiveSyncTestLog.Write("AudioTranscriptionFailure", $"segment={LiveSyncTestLog.Clean(segment.SegmentId)} message={LiveSyncTestLog.Clean(ex.Message)}");
                }
                finally
                {
                    Interlocked.Decrement(ref pendingCount);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task TranscribeAsync(AudioSegmentRecord segment)
    {
        if (!AudioTranscriptionQualityGate.TryCreatePreflightResult(segment, out var result, out var gateReason))
        {
            var wavPath = Path.GetFullPath(Path.Combine(capturesRoot, segment.WavPath.Replace('/', Path.DirectorySeparatorChar)));
            result = await transcriber.TranscribeAsync(segment, wavPath, cancellation.Token).ConfigureAwait(false);
        }

        result = AudioTranscriptionQualityGate.Sanitize(result, out var filterReason);
        var record = AudioTranscriptRecord.FromSegment(segment, result, TimeSyncEngine.GetAdjustedTimestampMs("audio"));
        Directory.CreateDirectory(Path.GetDirectoryName(transcriptsPath)!);
        File.AppendAllText(transcriptsPath, JsonSerializer.Serialize(record, AudioCaptureService.JsonOptions) + Environment.NewLine);
        LiveSyncTestLog.Write(
            "AudioTranscriptRecorded",
            $"source={record.Source} segment={LiveSyncTestLog.Clean(record.SegmentId)} status={record.TranscriptStatus} engine={record.TranscriptEngine} latencyMs={record.TranscriptLatencyMs} gate={gateReason} filter={filterReason} error={LiveSyncTestLog.Clean(record.TranscriptError)} text={LiveSyncTestLog.Clean(record.TranscriptText)}");
        TranscriptRecorded?.Invoke(record);
    }

    public void Dispose()
    {
        if (queue.IsAddingCompleted)
        {
            return;
        }

        queue.CompleteAdding();
        cancellation.Cancel();
        try
        {
            worker.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }

        cancellation.Dispose();
    }
}
