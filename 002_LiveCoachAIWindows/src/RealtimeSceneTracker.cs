/*
 * Turns per-frame split-screen inspections into a steadier scene state. Each observed frame is
 * inspected and queued with its timestamp, and samples older than 30 seconds are dropped.
 * Snapshots judge only samples from the last 15 seconds, so one odd frame cannot flip the reported
 * scene.
 */
namespace LiveCoachAI.Windows;

internal sealed class RealtimeSceneTracker
{
    private const long EvidenceWindowMs = 30000;
    private const long SceneFreshnessMs = 15000;

    private readonly Queue<RealtimeSceneSample> samples = new();

    public void Reset()
    {
        samples.Clear();
    }

    public RealtimeSceneSnapshot Observe(CaptureFrame frame)
    {
        // Falls back to the full image when the analysis image is empty.
        var imageBytes = frame.AnalysisImageBytes.Length > 0 ? frame.AnalysisImageBytes : frame.ImageBytes;
        return Observe(frame.TimestampMs, VisionReplayEngine.InspectRealtimeFrame(imageBytes));
    }

    internal RealtimeSceneSnapshot Observe(long timestampMs, RealtimeVisualInspection inspection)
    {
        samples.Enqueue(new RealtimeSceneSample(timestampMs, inspection));
        // Trim only checks the queue head, so it relies on samples arriving in timestamp order.
        Trim(timestampMs);
        return GetSnapshot(timestampMs);
    }

    public RealtimeSceneSnapshot GetSnapshot(long now)
    {
        Trim(now);
        var freshSamples = samples.Where(sample => now - sample.TimestampMs <= SceneFreshnessMs).ToArray();
        var multiHostCount = freshSamples.Count(sample => sample.Inspection.IsSplitScreen);
        var fourPanelCount = freshSamples.Count(sample => sample.Inspection.IsFourPanel);
        var pkUiCount = freshSamples.Count(sample => sample.Inspection.IsSplitScreen && sample.Inspection.HasPkUi);
        var current = freshSamples.LastOrDefault()?.Inspection ?? RealtimeVisualInspection.Empty;
        // The latest fresh sample must be split-screen, and at least two fresh samples must be
        // split-screen or four-panel; one split-screen frame alone gives false, and a second
        // within 15 seconds gives true.
        var currentMultiHost = current.IsSplitScreen && (multiHostCount >= 2 || fourPanelCount >= 2);
        // PK UI likewise needs the current frame plus two fresh split-screen samples showing it.
        var currentPkUi = currentMultiHost && current.HasPkUi && pkUiCount >= 2;
        // Averages confidence only over split-screen samples; 0 when there are none.
        var average = freshSamples.Length == 0
            ? 0
            : freshSamples
                .Where(sample => sample.Inspection.IsSplitScreen)
                .Select(sample => sample.Inspection.Confidence)
                .DefaultIfEmpty(0)
                .Average();
        // Timestamp of the newest fresh split-screen sample, or 0 if none.
        var lastMultiHost = freshSamples
            .Where(sample => sample.Inspection.IsSplitScreen)
            .Select(sample => sample.TimestampMs)
            .DefaultIfEmpty(0)
            .Max();
        var evidence = $"samples={freshSamples.Length}; current_multi_host={current.IsSplitScreen}; current_pk_ui={current.HasPkUi}; multi_host={multiHostCount}; four_panel={fourPanelCount}; pk_ui={pkUiCount}; confidence={average:F2}";
        return new RealtimeSceneSnapshot(currentMultiHost, currentPkUi, freshSamples.Length, lastMultiHost, average, evidence);
    }

    private void Trim(long now)
    {
        // Samples exactly 30000 ms old are kept; only strictly older ones are removed.
        while (samples.Count > 0 && now - samples.Peek().TimestampMs > EvidenceWindowMs)
        {
            samples.Dequeue();
        }
    }

    private sealed record RealtimeSceneSample(long TimestampMs, RealtimeVisualInspection Inspection);
}
