namespace LiveCoachAI.Windows;

/// <summary>
/// One follow-up direction for a shown reminder; the relay keeps the same data as
/// ReminderDirectionSnapshot.
/// </summary>
internal sealed record ReminderDirectionPayload(
    string DirectionType,
    string ApplicableWhen,
    string ActionText,
    string ExampleText,
    int Rank);

internal enum ProgressiveReminderDisplayState
{
    MainVisible,
    DirectionsPending,
    CombinedVisible,
    Dismissed,
    Expired,
    Cancelled,
    Preempted
}

/// <summary>
/// An ignored update leaves the display as it is, so Ignored is the same value as None.
/// </summary>
internal enum ProgressiveReminderTransitionKind
{
    None,
    Ignored = None,
    Queued,
    ShowMain,
    ShowCombined,
    ExpandDirections,
    MetadataOnly,
    Hide
}

internal sealed record ProgressiveReminderUpdate(
    string ReminderId,
    string EventId,
    string TargetAudienceId,
    string EventType,
    int Priority,
    long CreatedAtMs,
    long ExpiresAtMs,
    string MainText,
    string CharacterState,
    IReadOnlyList<ReminderDirectionPayload> Directions,
    int Version,
    string Phase,
    bool ExpectsDirections);

internal sealed record ProgressiveReminderSnapshot(
    ProgressiveReminderUpdate Update,
    ProgressiveReminderDisplayState State,
    long ShownAtMs,
    long VisibleUntilMs,
    long DirectionDeadlineMs,
    bool DirectionWindowClosed);

internal sealed record ProgressiveReminderTransition(
    ProgressiveReminderTransitionKind Kind,
    ProgressiveReminderSnapshot? Current,
    string Reason,
    bool PlayPrimaryAnimation,
    bool PlayDirectionMotion)
{
    public static ProgressiveReminderTransition Ignore(string reason, ProgressiveReminderSnapshot? current)
        => new(ProgressiveReminderTransitionKind.Ignored, current, reason, false, false);
}

/// <summary>
/// The main line stays up past the direction timeout, so a late or failed direction never takes
/// the main text away early.
/// </summary>
internal sealed record ProgressiveReminderOptions(
    long MainVisibleMs,
    long CombinedVisibleMs,
    long MaxTotalVisibleMs,
    long DirectionTimeoutMs,
    int MaxQueuedReminders,
    int TerminalCacheSize)
{
    public static ProgressiveReminderOptions Default { get; } = new(15000, 15000, 30000, 8000, 8, 128);
}

internal static class ReminderPresentationPolicy
{
    private static readonly string[] DirectionTypes = { "person_to_room", "one_to_one", "return_to_main" };
    private static readonly string[] LabelWords = { "方向标签", "适用判断", "主播动作", "推荐方向", "示范话术" };
    private static readonly string[] MainOnlyEvents = { "viewer_attention_boundary", "audio_failure", "visual_failure" };

    /// <summary>
    /// Keeps only legal, complete directions and shows the single best one (lowest rank).
    /// </summary>
    public static IReadOnlyList<ReminderDirectionPayload> NormalizeDirections(IEnumerable<ReminderDirectionPayload>? directions)
        => (directions ?? Array.Empty<ReminderDirectionPayload>())
            .Where(IsLegal)
            .OrderBy(item => item.Rank)
            .Take(1)
            .ToArray();

    public static bool HasCompleteDirections(IEnumerable<ReminderDirectionPayload>? directions)
        => NormalizeDirections(directions).Count > 0;

    /// <summary>
    /// Technical failures and a viewer's boundary are shown as the main line alone.
    /// </summary>
    public static bool ShouldExpectDirections(string eventType)
        => !string.IsNullOrWhiteSpace(eventType) && !MainOnlyEvents.Contains(eventType.Trim(), StringComparer.Ordinal);

    private static bool IsLegal(ReminderDirectionPayload? item)
        => item is not null
           && DirectionTypes.Contains(item.DirectionType, StringComparer.Ordinal)
           && !string.IsNullOrWhiteSpace(item.ActionText)
           && !string.IsNullOrWhiteSpace(item.ExampleText)
           && item.Rank > 0
           && LabelWords.All(word => !item.ActionText.Contains(word, StringComparison.Ordinal) && !item.ExampleText.Contains(word, StringComparison.Ordinal));
}
