/*
 * Immutable snapshot of the detected live-scene state from visual samples, with a confidence and a
 * reason.
 */
namespace LiveCoachAI.Windows;

internal sealed record RealtimeSceneSnapshot(
    bool IsLinkMicActive,
    bool IsPkActive,
    int SampleCount,
    long LastEvidenceTimestampMs,
    double Confidence,
    string Reason)
{
    public static RealtimeSceneSnapshot Empty { get; } = new(
        IsLinkMicActive: false,
        IsPkActive: false,
        SampleCount: 0,
        LastEvidenceTimestampMs: 0,
        Confidence: 0,
        Reason: "no_visual_samples");

    /// <summary>
    /// PK outranks link-mic, so when both flags are true the PK label is returned.
    /// </summary>
    public string Label => IsPkActive ? "PK/四人连麦中" : IsLinkMicActive ? "连麦中" : "单人直播";
}
