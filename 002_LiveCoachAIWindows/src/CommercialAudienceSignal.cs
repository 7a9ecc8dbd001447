/*
 * Bundles one user's level, spending, gift and handling details into an immutable record with no
 * behavior.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// Records compare by value; nullable fields like Rank or TimestampMs may be null.
/// </summary>
internal sealed record CommercialAudienceSignal(
    string UserName,
    string Level,
    int? LevelNumber,
    string ConsumptionTier,
    string SpendRangeYuan,
    int SpendPowerScore,
    int Value,
    int? Rank,
    string Source,
    string GiftName,
    int? Quantity,
    int? UnitPrice,
    long? TimestampMs,
    bool IsCurrentOnline,
    bool IsRecentGift,
    bool MentionAllowed,
    int PriorityScore,
    string SuggestedHandling,
    double Confidence);
