/*
 * Immutable positional record bundling flags, counts, optional averages, recent text and a reason
 * string, compared by value.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// The two averages are nullable, so readers must handle a missing value.
/// </summary>
internal sealed record ContentFlowSnapshot(
    bool IsContentVoidCandidate,
    bool IsSoloLikely,
    int RecentAnchorTranscriptChars,
    int RecentOtherVoiceSegments,
    double? AverageMotion,
    double? AverageSilence,
    bool HasConfusionCue,
    bool IsConversationGapCandidate,
    string RecentOtherVoiceText,
    string Reason);
