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
