/*
 * Picks a run mode from the first command-line argument. Console modes run a simulation or
 * verifier and return its exit code; anything else opens the main window. The two records only
 * carry data: summary facts about a replay window and the first, last, minimum and maximum of an
 * integer metric.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace LiveCoachAI.Windows;

/// <summary>
/// Counts and averages for a replay window, with top tag lists and four room metrics; the window
/// bounds and averages are nullable.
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

internal sealed record AiReplayMetric(
    int First,
    int Last,
    int Min,
    int Max);

/// <summary>
/// One switch per entry point: the console modes return their exit code, anything else starts
/// the window (normal, --shadow [seconds], --local-engine).
/// </summary>
internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Runs before the switch, so console modes and the window both start after it.
        TimeSyncRuntime.Initialize();
        // With no arguments the mode is empty, matches no case, and the window opens normally.
        var mode = args.Length > 0 ? args[0] : "";
        switch (mode)
        {
            // Main is synchronous, so it blocks on the async runner; the runner gets every
            // argument after the mode.
            case "--baseline": return BaselineAcceptanceRunner.RunAsync(args.Skip(1).ToArray()).GetAwaiter().GetResult();
            case "--replay": return HistoricalReminderReplay.RunAsync().GetAwaiter().GetResult();
            case "--cartoon-simulation": return CartoonOverlaySimulation.Run();
            case "--progressive-simulation": return ProgressiveReminderSimulation.Run();
            case "--shadow-commercial-simulation": return ShadowCommercialRegressionSimulation.Run();
            case "--verify-room-metrics": return RoomMetricHistoryVerifier.Run();
            case "--verify-ai-policy": return AiRuntimePolicyVerifier.Run();
        }

        var localEngine = mode == "--local-engine";
        // The using keeps the single-instance handle until Application.Run returns; in other modes
        // it is null and nothing is disposed.
        using var singleInstance = localEngine ? LocalEngineSingleInstance.TryAcquire(message => LiveSyncTestLog.Write("LocalEngine", message)) : null;
        if (localEngine && singleInstance is null)
        {
            // Exit code 1 means the local-engine handle could not be acquired.
            return 1;
        }

        var shadow = mode == "--shadow";
        // For example, "--shadow 30" gives 30; a missing or non-numeric value gives 0.
        var shadowSeconds = shadow && args.Length > 1 && int.TryParse(args[1], out var seconds) ? seconds : 0;
        // These two settings must be made before any form is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(new LiveCoachSession(), localEngine, shadow, shadowSeconds));
        return 0;
    }
}
