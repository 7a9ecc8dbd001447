using System.Collections.Concurrent;
using System.Media;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using Label = System.Windows.Forms.Label;

namespace LiveCoachAI.Windows;

/// <summary>
/// Record equality compares the tag lists by reference, not contents. The nullable fields let an
/// absent average or time stay distinct from a real zero.
/// </summary>
internal sealed record AiReplayFacts(
    int WindowCount,
    long? WindowStartMs,
    long? WindowEndMs,
    int CompleteAudioPairWindowCount,
    int AudioItemCount,
    int WhisperTranscriptCount,
    int MockTranscriptCount,
    double? AverageTranscriptLatencyMs,
    double? AverageRmsVolume,
    double? AverageSilenceRatio,
    int ScreenshotCount,
    int VisionResultCount,
    IReadOnlyList<string> TopBehaviorTags,
    IReadOnlyList<string> TopExpressionTags,
    IReadOnlyList<string> TopPerformanceTags,
    IReadOnlyList<string> TopPresentationTags,
    double? AverageVisionConfidence,
    AiReplayMetric ViewerCount,
    AiReplayMetric CommentCount,
    AiReplayMetric LikeCount,
    AiReplayMetric GiftCount);

/// <summary>
/// Being a sealed record, two metrics with the same four numbers compare equal.
/// </summary>
internal sealed record AiReplayMetric(
    int First,
    int Last,
    int Min,
    int Max);

/// <summary>
/// One switch per entry point whose class builds so far; each returns its exit code.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        foreach (var source in new[] { TimeSources.Video, TimeSources.Audio, TimeSources.Metrics, TimeSources.Window, TimeSources.Advice, TimeSources.System })
        {
            TimeSyncEngine.RegisterSource(source);
        }

        switch (args.Length > 0 ? args[0] : "")
        {
            case "--cartoon-simulation": return CartoonOverlaySimulation.Run();
            case "--progressive-simulation": return ProgressiveReminderSimulation.Run();
        }

        Console.Error.WriteLine("usage: LiveCoachAI.Windows.exe --cartoon-simulation | --progressive-simulation");
        return 2;
    }
}
