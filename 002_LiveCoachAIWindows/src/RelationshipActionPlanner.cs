using System.Globalization;

namespace LiveCoachAI.Windows;

/// <summary>
/// Room-load thresholds and pacing for relationship reminders, all in milliseconds except the
/// viewer and comment counts and the round limit.
/// </summary>
internal sealed record AudienceRelationshipOptions(
    int LowViewerMax,
    int MediumViewerMax,
    int LowEffectiveComments30sMax,
    int MediumEffectiveComments30sMax,
    long GlobalCooldownLowMs,
    long GlobalCooldownMediumMs,
    long GlobalCooldownHighMs,
    long SameViewerCooldownLowMs,
    long SameViewerCooldownMediumMs,
    long SameViewerCooldownHighMs,
    long TopicProtectionMs,
    long ObserveResponseMaxMs,
    long NoResponsePauseMs,
    long UnexecutedReevaluateMs,
    long PkResultSettleMs,
    long CandidateMaxAgeMs,
    int MaxConsecutiveSameViewerRounds)
{
    /// <summary>
    /// Each value can be overridden by LIVECOACH_RELATIONSHIP_&lt;NAME&gt; (a non-negative integer);
    /// anything else keeps the production default.
    /// </summary>
    public static AudienceRelationshipOptions FromEnvironment() => new(
        (int)Read("LOW_VIEWER_MAX", 8),
        (int)Read("MEDIUM_VIEWER_MAX", 30),
        (int)Read("LOW_EFFECTIVE_COMMENTS_30S_MAX", 3),
        (int)Read("MEDIUM_EFFECTIVE_COMMENTS_30S_MAX", 8),
        Read("GLOBAL_COOLDOWN_LOW_MS", 50_000),
        Read("GLOBAL_COOLDOWN_MEDIUM_MS", 60_000),
        Read("GLOBAL_COOLDOWN_HIGH_MS", 75_000),
        Read("SAME_VIEWER_COOLDOWN_LOW_MS", 80_000),
        Read("SAME_VIEWER_COOLDOWN_MEDIUM_MS", 150_000),
        Read("SAME_VIEWER_COOLDOWN_HIGH_MS", 240_000),
        Read("TOPIC_PROTECTION_MS", 20_000),
        Read("OBSERVE_RESPONSE_MAX_MS", 60_000),
        Read("NO_RESPONSE_PAUSE_MS", 240_000),
        Read("UNEXECUTED_REEVALUATE_MS", 180_000),
        Read("PK_RESULT_SETTLE_MS", 90_000),
        Read("CANDIDATE_MAX_AGE_MS", 20_000),
        (int)Read("MAX_CONSECUTIVE_SAME_VIEWER_ROUNDS", 2));

    /// <summary>
    /// SpecialHigh uses the High values.
    /// </summary>
    public long GlobalCooldownFor(RoomConversationLoad load) => load switch
    {
        RoomConversationLoad.Low => GlobalCooldownLowMs,
        RoomConversationLoad.Medium => GlobalCooldownMediumMs,
        _ => GlobalCooldownHighMs,
    };

    public long SameViewerCooldownFor(RoomConversationLoad load) => load switch
    {
        RoomConversationLoad.Low => SameViewerCooldownLowMs,
        RoomConversationLoad.Medium => SameViewerCooldownMediumMs,
        _ => SameViewerCooldownHighMs,
    };

    private static long Read(string name, long fallback)
        => long.TryParse(Environment.GetEnvironmentVariable("LIVECOACH_RELATIONSHIP_" + name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0
            ? value
            : fallback;
}

/// <summary>
/// Turns a viewer card (or a shared topic) into the single action the reminder may ask for.
/// </summary>
internal sealed class RelationshipActionPlanner
{
    private readonly AudienceRelationshipOptions options;
    private readonly Dictionary<string, (string Id, long CreatedMs)> taskIds = new(StringComparer.Ordinal);

    public RelationshipActionPlanner(AudienceRelationshipOptions options)
    {
        this.options = options;
    }

    /// <summary>
    /// Null while the viewer is paused or blocked; an ordinary step (empty trigger) is also null
    /// inside the viewer's cooldown, after MaxConsecutiveSameViewerRounds rounds without a level
    /// rise, and under high load below R3, where the room topic takes over.
    /// </summary>
    public AudienceRelationshipActionBrief? Plan(AudienceRelationshipCard card, RoomConversationPlan room, long now, string triggerType = "")
    {
        if (RelationshipConfirmationMenu.TryGetHostRole(card.IdentityKey, out var hostRole))
        {
            card.PrimaryRole = hostRole;
            card.RoleConfidence = "高：主播在页面指定";
        }
        if (triggerType == "viewer_attention_boundary" || RelationshipConfirmationMenu.IsBlocked(card.IdentityKey))
        {
            RelationshipConfirmationMenu.Block(card.IdentityKey);
            return Brief(card, room, now, "viewer_attention_boundary", "尊重对方的边界，直接回到内容主线",
                "观众给出明确边界：不点名、不感谢、不追问，也不把对方当话题");
        }
        var ordinary = string.IsNullOrEmpty(triggerType);
        if (now < card.PausedUntilMs
            || ordinary && (now < card.CooldownUntilMs || card.RoundsAtLevel >= options.MaxConsecutiveSameViewerRounds
                || room.Load >= RoomConversationLoad.High && card.RelationshipLevel < AudienceRelationshipLevel.R3))
        {
            return null;
        }
        var goal = card.RelationshipLevel switch
        {
            AudienceRelationshipLevel.R5 => "用老朋友的方式自然接上对方的话，不重新介绍",
            AudienceRelationshipLevel.R4 => "肯定对方给内容的补充，邀请继续一起聊",
            AudienceRelationshipLevel.R3 => "确认对方在意的点，把它变成本场共同话题",
            AudienceRelationshipLevel.R2 => "延续上一次互动，给对方一个轻松接话的入口",
            _ => "接住这次表达，让对方感到被认真看见",
        };
        return Brief(card, room, now, triggerType, goal, card.ContentContinuationPreferred
            ? "对方想继续听内容：不感谢、不点名，直接接着讲"
            : "不提等级和消费，不催关注或礼物，不替观众编造经历");
    }

    /// <summary>
    /// Under high load only: two or more viewers whose fresh comments share a topic of three or more
    /// characters get one room-wide topic instead of personal replies.
    /// </summary>
    public AudienceRelationshipActionBrief? PlanRoomTopic(IReadOnlyList<GateCommentSignal> comments, RoomConversationPlan room, long now)
    {
        if (room.Load != RoomConversationLoad.High)
        {
            return null;
        }
        var direct = comments.Where(item => !item.IsAudienceReply).ToArray();
        var topic = "";
        foreach (var first in direct)
        {
            foreach (var second in direct.Where(item => !string.Equals(item.UserName, first.UserName, StringComparison.Ordinal)))
            {
                var common = HighValueSceneGate.CommonTopic(first.Body, second.Body);
                topic = common.Length > topic.Length ? common : topic;
            }
        }
        if (topic.Length < 3)
        {
            return null;
        }
        var evidence = direct.Where(item => AudienceRelationshipCard.Normalize(item.Body).Contains(topic))
            .Select(item => $"{item.UserName}：{item.Body}").Take(6).ToArray();
        return new AudienceRelationshipActionBrief("room_topic:" + topic, "", "", "R0", "全场话题",
            $"把大家都在聊的「{topic}」接成全场都能参与的话题", "不逐条点名回复，不提等级和消费", "candidate", evidence);
    }

    private AudienceRelationshipActionBrief Brief(AudienceRelationshipCard card, RoomConversationPlan room, long now, string triggerType, string goal, string cannotDo)
    {
        // The id is kept while the action could still be a fresh candidate, then renewed, so an
        // expired task never blocks the viewer's next step.
        var stem = $"rel:{card.IdentityKey}:{card.RelationshipLevel}:{card.RoundsAtLevel}:{(triggerType.Length == 0 ? "step" : triggerType)}";
        if (!taskIds.TryGetValue(stem, out var task) || now - task.CreatedMs >= Math.Min(options.CandidateMaxAgeMs, 30_000))
        {
            foreach (var old in taskIds.Where(item => now - item.Value.CreatedMs > 600_000).Select(item => item.Key).ToArray())
            {
                taskIds.Remove(old);
            }
            taskIds[stem] = task = ($"{stem}:{now}", now);
        }
        var mode = room.Load switch
        {
            RoomConversationLoad.SpecialHigh => "高负荷只处理高优先事件",
            RoomConversationLoad.High or RoomConversationLoad.Medium => "个人起头、全场落地",
            _ => "一对一",
        };
        return new AudienceRelationshipActionBrief(task.Id, card.IdentityKey, card.DisplayName, card.RelationshipLevel.ToString(),
            mode, goal, cannotDo, "candidate", card.RecentEvidence(now));
    }
}

/// <summary>
/// What the host picked in the coach page: a role per viewer key ("name:..." as the page builds it)
/// and the block list of viewers whose boundary stopped relationship pushes until the host lifts it.
/// </summary>
internal static class RelationshipConfirmationMenu
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, AudienceRoleKind> HostRoles = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Blocked = new(StringComparer.Ordinal);

    /// <summary>
    /// A role that is not a role name ("unknown") clears the host's pick; picking a viewer also
    /// lifts a block.
    /// </summary>
    public static void ApplyTarget(IReadOnlyList<string>? commentIds, string anonymousIdentityKey, string role, string source)
    {
        if (string.IsNullOrWhiteSpace(anonymousIdentityKey))
        {
            return;
        }
        lock (Sync)
        {
            if (Enum.TryParse<AudienceRoleKind>(role, out var kind) && Enum.IsDefined(typeof(AudienceRoleKind), kind) && kind != AudienceRoleKind.Pending)
            {
                HostRoles[anonymousIdentityKey] = kind;
            }
            else
            {
                HostRoles.Remove(anonymousIdentityKey);
            }
            Blocked.Remove(anonymousIdentityKey);
        }
        LiveSyncTestLog.Write("RelationshipTargetApplied",
            $"key={LiveSyncTestLog.Clean(anonymousIdentityKey)} role={LiveSyncTestLog.Clean(role)} source={source} comments={commentIds?.Count ?? 0}");
    }

    public static void Unblock(string anonymousIdentityKey)
    {
        lock (Sync)
        {
            Blocked.Remove(anonymousIdentityKey);
        }
    }

    internal static void Block(string identityKey)
    {
        lock (Sync)
        {
            Blocked.Add(identityKey);
        }
    }

    /// <summary>
    /// Boundaries hold for one live session; the gate clears them when a new session starts.
    /// </summary>
    internal static void ClearBlocks()
    {
        lock (Sync)
        {
            Blocked.Clear();
        }
    }

    internal static bool IsBlocked(string identityKey)
    {
        lock (Sync)
        {
            return Blocked.Contains(identityKey);
        }
    }

    internal static bool TryGetHostRole(string identityKey, out AudienceRoleKind role)
    {
        lock (Sync)
        {
            return HostRoles.TryGetValue(identityKey, out role);
        }
    }
}
