namespace LiveCoachAI.Windows;

/// <summary>房間互動規劃的結果：互動模式與載入檔位。</summary>
/// <param name="Load">說話檔位。</param>
/// <param name="DefaultMode">Default 選項要落到的實際模式。</param>
/// <param name="EffectiveComments30s">有效留言量。</param>
/// <param name="IsPk">這一輪有打過 PK。</param>
/// <param name="IsLinkMic">這一輪有連線（多主播）。</param>
/// <param name="PkEndedAtMs">PK 的結束時間。</param>
/// <param name="Reason">調試用的簡短理由。</param>
internal sealed record RoomConversationPlan(
    RoomConversationLoad Load,
    AudienceConversationMode DefaultMode,
    int EffectiveComments30s,
    bool IsPk,
    bool IsLinkMic,
    long PkEndedAtMs,
    string Reason);
