/*
 * Immutable records carry timestamped comment, gift and pending-candidate data; an optional
 * comment field left unset means a non-reply with an empty target.
 */
namespace LiveCoachAI.Windows;

internal sealed record GateCommentHistory(
    string Body,
    long TimestampMs,
    bool IsAudienceReply = false,
    string ReplyTarget = ""
);

internal sealed record GateGiftRollupEvent(
    string UserName,
    string Level,
    string GiftName,
    int Quantity,
    int Value,
    long TimestampMs,
    bool IsHidden
);

internal sealed record PendingGateCandidate(
    HighValueSceneCandidate Candidate,
    long ObservedAtMs
);
