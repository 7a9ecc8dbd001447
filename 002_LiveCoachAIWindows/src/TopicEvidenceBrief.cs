/*
 * Records hold timestamped viewer and anchor text, and a brief whose fields become a dictionary
 * payload for a prompt. Callers build the brief from the other records.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows;

internal sealed record TopicEvidenceInput(
    string UserName,
    string Text,
    long TimestampMs,
    bool IsAudienceReply = false,
    string ReplyTarget = "");

internal sealed record AnchorTopicMemoryItem(
    string Text,
    long TimestampMs,
    double Confidence);

internal sealed record AnchorTopicMemorySnapshot(IReadOnlyList<AnchorTopicMemoryItem> Items)
{
    /// <summary>
    /// One shared instance with an empty item list, for when there is no anchor memory.
    /// </summary>
    public static AnchorTopicMemorySnapshot Empty { get; } = new([]);
}

internal sealed record TopicEvidenceBrief(
    string TopicSeed,
    IReadOnlyList<string> AudienceEvidence,
    IReadOnlyList<string> AnchorEvidence,
    string InterestEvidence,
    string Freshness,
    string EvidenceScope,
    string ExtensionRule,
    string ConfidenceBoundary)
{
    /// <summary>
    /// The keys are fixed labels. An evidence list with zero entries is stored as null rather than
    /// as an empty list.
    /// </summary>
    public object ToMainPromptPayload() => new Dictionary<string, object?>
    {
        ["本轮唯一主题种子"] = TopicSeed,
        ["观众相关原话"] = AudienceEvidence.Count == 0 ? null : AudienceEvidence,
        ["主播相关原话"] = AnchorEvidence.Count == 0 ? null : AnchorEvidence,
        ["兴趣证据"] = InterestEvidence,
        ["距现在"] = Freshness,
        ["证据范围"] = EvidenceScope,
        ["本轮可延伸角度规则"] = ExtensionRule,
        ["判断边界"] = ConfidenceBoundary
    };

    /// <summary>
    /// Returns the same dictionary as ToMainPromptPayload.
    /// </summary>
    public object ToPromptPayload() => ToMainPromptPayload();
}
