/*
 * Holds nullable viewer, comment, gift and heat deltas plus a recent gift count, alongside
 * double-valued scores.
 */
namespace LiveCoachAI.Windows;

internal sealed record SceneMetricSummary(
    int? CurrentViewers,
    int? ViewerDelta,
    int? CommentDelta,
    int? GiftDelta,
    int? HeatDelta,
    int RecentGiftCount,
    double CommentDeltaScore,
    double GiftDeltaScore,
    double HeatDeltaScore,
    double RecentGiftScore);
