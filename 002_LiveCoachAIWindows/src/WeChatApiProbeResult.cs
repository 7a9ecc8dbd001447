/*
 * Immutable records carry one capture's results: the target page, capture settings, per-endpoint
 * response details and a dashboard snapshot.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows;

internal sealed record WeChatApiProbeResult(
    long CapturedAtUnixMs,
    string TargetTitle,
    string TargetUrl,
    string WebSocketDebuggerUrl,
    bool ReloadedPage,
    int CaptureSeconds,
    IReadOnlyList<WeChatEndpointProbeResult> Endpoints,
    WeChatDashboardSnapshot Snapshot);

/// <summary>
/// One entry per captured endpoint response, recording its status, body size, encoding flag and a
/// body sample.
/// </summary>
internal sealed record WeChatEndpointProbeResult(
    string EndpointKey,
    string Url,
    int Status,
    int BodyLength,
    bool Base64Encoded,
    string BodyError,
    string BodySample,
    string Summary);
