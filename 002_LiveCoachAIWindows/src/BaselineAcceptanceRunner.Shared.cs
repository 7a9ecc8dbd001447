using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveCoachAI.Windows;

/// <summary>
/// Shared pieces of the acceptance run: argument reading, the trigger list, the simulated room
/// (comments, gifts, ranks, frames, scenes) and the run manifest.
/// </summary>
internal static partial class BaselineAcceptanceRunner
{
    /// <summary>One simulated chat line; Text is the row as the page shows it, "Nick: content".</summary>
    private sealed record SimComment(string Text, string UserName, string Content, long TimestampMs);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly string[] TriggerTypes =
    {
        "major_fresh_gift", "hidden_high_value_gift", "accumulated_high_value_gift", "concentrated_high_value_support",
        "gift_with_high_value_comment", "viewer_attention_boundary", "core_fan_departure", "high_value_question",
        "content_continuation", "persona_evaluation", "small_room_emotional_connection", "small_room_persona_recognition",
        "audio_failure", "visual_failure", "anchor_positive_momentum", "high_potential_viewer_conversation",
        "low_density_audience_opportunity", "core_audience_circle_active", "audience_relationship_step",
        "solo_content_void", "link_mic_round_gap"
    };

    /// <summary>The argument in the form --name=value; null when absent.</summary>
    private static string? Value(string[] args, string name) => args
        .Where(item => item.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
        .Select(item => item.Substring(name.Length + 1))
        .FirstOrDefault();

    private static bool HasTriggerFilter(string filter, string triggerType) =>
        string.Equals(filter.Trim(), triggerType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// High risk means the window pushes the reminder at once (urgency 90 and up): device failures,
    /// departing core fans, attention boundaries and large gifts.
    /// </summary>
    private static bool IsHighRisk(string triggerType) => MainForm.GetReminderUrgency(triggerType) >= 90;

    /// <summary>The priority the window publishes with: the type's urgency or the gate score, whichever is higher.</summary>
    private static int Priority(HighValueSceneGateDecision decision) =>
        decision.ShouldTrigger ? Math.Max(MainForm.GetReminderUrgency(decision.TriggerType), decision.Score) : 0;

    private static Task AddModelBenchmark15Cases(List<BaselineCase> records, string output, long baseNow, int repeats, bool currentValueGate) =>
        RunRealModelBenchmarkCasesAsync(baseNow, output, currentValueGate, records, repeats);

    /// <summary>
    /// Room load by the production relationship thresholds: above the medium limit of viewers or
    /// comments is High, above the low limit Medium, else Low.
    /// </summary>
    private static string Load(int viewers, int comments)
    {
        var options = AudienceRelationshipOptions.FromEnvironment();
        return (viewers > options.MediumViewerMax || comments > options.MediumEffectiveComments30sMax ? RoomConversationLoad.High
            : viewers > options.LowViewerMax || comments > options.LowEffectiveComments30sMax ? RoomConversationLoad.Medium
            : RoomConversationLoad.Low).ToString();
    }

    private static SimComment Comment(string nickname, string content, long timestampMs) =>
        new($"{nickname}: {content}", nickname, content, timestampMs);

    private static AiCommercialRankInput Gift(string userName, string level, int value, string giftName, long timestampMs) =>
        new(userName, level, value, null, "gift", giftName, 1, value, timestampMs);

    private static AiCommercialRankInput Rank(string userName, string level, int value) =>
        new(userName, level, value, null, "rank");

    private static RealtimeSceneSnapshot Solo(long at) => new(false, false, 3, at, 0.9, "baseline_solo");

    private static RealtimeSceneSnapshot Pk(long at) => new(true, true, 3, at, 0.9, "baseline_pk");

    private static RealtimeSceneSnapshot Link(long at) => new(true, false, 3, at, 0.9, "baseline_link_mic");

    /// <summary>The scene-state card when no capture window has been classified yet.</summary>
    private static SceneStateCard InactiveScene() => new(
        "inactive", "none", "unknown", "unknown", "unknown", 0, "low", 0, 0, "none", "", null, "unlocked", "anchor_only",
        [], [], [], [], "none", "", "", "", "", "", [], new SceneStateScores(0, 0, 0, 0, 0, 0, 0, 0), "");

    private static SignalFrame Frame(
        string session, long timestampMs, int viewers, IReadOnlyList<SimComment> comments,
        IReadOnlyList<AiCommercialRankInput>? gifts = null, IReadOnlyList<AiCommercialRankInput>? sessionRank = null,
        bool pkActive = false, IReadOnlyList<AiCommercialRankInput>? visibleRank = null, IReadOnlyList<AiCommercialRankInput>? onlineAudience = null) =>
        CreateFrame(session, timestampMs, viewers, comments, gifts, false, pkActive, sessionRank, visibleRank, onlineAudience);

    /// <summary>
    /// A live frame as the page reader would publish it: the chat rows in CommentList and in
    /// comment.events_json, gift events in commerce.recent_gifts_json (entries without a time are
    /// ranks, not events), the session gift rank, the visible rank and the online audience.
    /// </summary>
    private static SignalFrame CreateFrame(
        string session, long timestampMs, int viewers, IReadOnlyList<SimComment> comments,
        IReadOnlyList<AiCommercialRankInput>? gifts, bool newGift, bool pkActive = false,
        IReadOnlyList<AiCommercialRankInput>? sessionRank = null, IReadOnlyList<AiCommercialRankInput>? visibleRank = null,
        IReadOnlyList<AiCommercialRankInput>? onlineAudience = null)
    {
        gifts ??= [];
        var giftEvents = gifts.Count(item => item.TimestampMs is not null);
        var map = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["live.session_id"] = session,
            ["system.collecting"] = bool.TrueString,
            ["audio.has_input"] = bool.TrueString,
            ["audio.microphone_available"] = bool.TrueString,
            ["metric.total_viewers"] = viewers.ToString(),
            ["wechat.overview.current_online"] = viewers.ToString(),
            ["room.comment_count"] = comments.Count.ToString(),
            ["room.visible_comment_count"] = comments.Count.ToString(),
            ["room.fresh_comment_count"] = comments.Count.ToString(),
            ["comment.events_json"] = JsonSerializer.Serialize(comments.Select(item => new CommentEventMetadata(item.Text, item.TimestampMs))),
            ["commerce.recent_gifts_json"] = JsonSerializer.Serialize(gifts),
            ["commerce.session_gifts_json"] = JsonSerializer.Serialize(sessionRank ?? []),
            ["commerce.visible_rank_json"] = JsonSerializer.Serialize(visibleRank ?? []),
            ["commerce.online_audience_json"] = JsonSerializer.Serialize(onlineAudience ?? []),
            ["wechat.live_msg.pk_board_count"] = pkActive ? "1" : "0"
        };
        return new SignalFrame(viewers, comments.Select(item => item.Text).ToArray(), 0, newGift ? Math.Max(1, giftEvents) : giftEvents,
            "直播中", map, timestampMs, TimeSyncEngine.GetTimeBucket(timestampMs), "BaselineAcceptance", "Simulation");
    }

    /// <summary>
    /// Whether the gate did what the case expected: a trigger type must fire as itself,
    /// "suppressed_or_preempted" must not fire as its own type, "relationship_state:Rn" must reach
    /// that level, and any other contract label must fire at all.
    /// </summary>
    private static bool OutcomeMatches(BaselineCase record)
    {
        const string levelPrefix = "relationship_state:";
        if (record.ExpectedResult == "suppressed_or_preempted")
            return !record.ActualShouldTrigger || record.ActualTriggerType != record.TriggerType;
        if (record.ExpectedResult.StartsWith(levelPrefix, StringComparison.Ordinal))
            return record.ActualRelationshipLevel == record.ExpectedResult.Substring(levelPrefix.Length);
        return record.ActualShouldTrigger
            && (!TriggerTypes.Contains(record.ExpectedResult) || record.ActualTriggerType == record.ExpectedResult);
    }

    /// <summary>Counts and provenance of one run, written beside the case files.</summary>
    private static async Task WriteRunManifest(string output, IReadOnlyList<BaselineCase> records, DateTimeOffset started)
    {
        var processPath = Environment.ProcessPath ?? "";
        var manifest = new
        {
            schema = "livecoach_baseline_acceptance_run_v1",
            startedAt = started,
            completedAt = DateTimeOffset.Now,
            totalCases = records.Count,
            aiCases = records.Count(item => !string.IsNullOrWhiteSpace(item.AiStatus)),
            modelCalls = records.Count(item => item.ModelCalled),
            statusCounts = records.Where(item => !string.IsNullOrWhiteSpace(item.OverallStatus))
                .GroupBy(item => item.OverallStatus).ToDictionary(group => group.Key, group => group.Count()),
            outcomeMismatches = records.Where(item => !OutcomeMatches(item)).Select(item => item.CaseId).ToArray(),
            sourceSnapshotSha256 = Environment.GetEnvironmentVariable("LIVECOACH_SIXTH_SOURCE_SNAPSHOT_SHA256") ?? "",
            buildCompletedAt = Environment.GetEnvironmentVariable("LIVECOACH_SIXTH_BUILD_COMPLETED_AT") ?? "",
            runnerProcessPath = processPath,
            runnerProcessSha256 = FileSha256(processPath),
            automaticSendAttempted = false,
            fullQualityClaim = false
        };
        await File.WriteAllTextAsync(Path.Combine(output, "run_manifest.json"),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonOptions) { WriteIndented = true }), new UTF8Encoding(false));
    }
}
