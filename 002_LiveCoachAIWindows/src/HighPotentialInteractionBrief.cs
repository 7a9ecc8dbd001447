/*
 * Records holding locally inferred briefs about live-stream interaction, which turn into
 * dictionaries with Chinese-labelled keys for prompt payloads, plus two small records for comment
 * data. Each brief builds a trimmed main payload and a full payload from evidence lines the caller
 * passes in.
 */
namespace LiveCoachAI.Windows;

internal sealed record HighPotentialInteractionBrief(
    string ThemeCode,
    string Theme,
    string InferredIntent,
    string AnchorPainPoint,
    string AudiencePainPoint,
    string ResponseGoal,
    string KeyInstruction,
    string ConfidenceBoundary)
{
    /// <summary>
    /// Keeps only the last six evidence lines, so ten lines yield the seventh through tenth... i.e.
    /// indices 4 to 9, and fewer than six pass through whole. Both pain points merge into one
    /// string, and ThemeCode is never emitted.
    /// </summary>
    public object ToMainPromptPayload(IReadOnlyList<string> evidence)
    {
        return new Dictionary<string, object?>
        {
            ["连续弹幕事实"] = evidence.TakeLast(6).ToArray(),
            ["互动主题"] = Theme,
            ["互动倾向（推测）"] = InferredIntent,
            ["本轮集中解决"] = $"主播：{AnchorPainPoint}；观众：{AudiencePainPoint}",
            ["回应目标"] = ResponseGoal,
            ["关键指令"] = KeyInstruction,
            ["推测边界"] = ConfidenceBoundary
        };
    }

    /// <summary>
    /// The evidence list goes in as given, not copied or trimmed, and each pain point keeps its own
    /// key.
    /// </summary>
    public object ToPromptPayload(IReadOnlyList<string> evidence)
    {
        return new Dictionary<string, object?>
        {
            ["连续弹幕事实"] = evidence,
            ["互动主题"] = Theme,
            ["可能的互动意图（不是事实）"] = InferredIntent,
            ["主播当前痛点"] = AnchorPainPoint,
            ["目标观众当前痛点"] = AudiencePainPoint,
            ["本轮唯一回应目标"] = ResponseGoal,
            ["必须执行的关键指令"] = KeyInstruction,
            ["本地推测置信边界"] = ConfidenceBoundary
        };
    }
}

internal sealed record LowDensityOpportunityBrief(
    string OpportunityType,
    string OperationPurpose,
    string ObservedPattern,
    string ImmediateBenefitKeywords,
    string CommercialValueKeywords,
    string DeliveryKeywords,
    string ResponseGoal,
    string KeyInstruction,
    string StopCondition,
    string ConfidenceBoundary)
{
    /// <summary>
    /// Keeps the last eight evidence lines and leaves out the three keyword fields, StopCondition
    /// and ConfidenceBoundary, which only the full payload carries.
    /// </summary>
    public object ToMainPromptPayload(IReadOnlyList<string> evidence)
    {
        return new Dictionary<string, object?>
        {
            ["本次操作的准确目的"] = OperationPurpose,
            ["真实互动证据"] = evidence.TakeLast(8).ToArray(),
            ["本地识别的机会类型"] = OpportunityType,
            ["本地观察"] = ObservedPattern,
            ["本轮唯一动作目标"] = ResponseGoal,
            ["事实与执行边界"] = KeyInstruction
        };
    }

    public object ToPromptPayload(IReadOnlyList<string> evidence)
    {
        return new Dictionary<string, object?>
        {
            ["本次操作的准确目的"] = OperationPurpose,
            ["真实互动证据"] = evidence,
            ["本地识别的机会类型"] = OpportunityType,
            ["本地观察"] = ObservedPattern,
            ["触发事实必须覆盖的关键词"] = ImmediateBenefitKeywords,
            ["主播即时帮助必须覆盖的关键词"] = CommercialValueKeywords,
            ["开口状态能量必须覆盖的关键词"] = DeliveryKeywords,
            ["本轮唯一动作目标"] = ResponseGoal,
            ["事实与执行边界"] = KeyInstruction,
            ["停止条件"] = StopCondition,
            ["本地判断置信边界"] = ConfidenceBoundary
        };
    }
}

/// <summary>
/// Unless set, a signal is not an audience reply and has an empty reply target, no timestamp and an
/// empty user id.
/// </summary>
internal sealed record GateCommentSignal(
    string UserName,
    string Level,
    string Body,
    bool IsAudienceReply = false,
    string ReplyTarget = "",
    long? TimestampMs = null,
    string UserId = "");

internal sealed record GateRawComment(string Text, long? TimestampMs, string UserId = "");
