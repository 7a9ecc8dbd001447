/*
 * Immutable value record carrying one comment-traffic verdict: flags, the dominant message's count
 * and ratio, confidence and reason.
 */
namespace LiveCoachAI.Windows;

internal sealed record LuckyBagCommentSignal(
    bool IsLikelyCommandTraffic,
    bool HasExplicitLuckyBagCue,
    string DominantMessage,
    int DominantCount,
    double DominantRatio,
    int KeywordRepeatCount,
    double Confidence,
    string Reason);
