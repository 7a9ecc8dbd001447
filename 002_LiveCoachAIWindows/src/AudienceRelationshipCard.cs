namespace LiveCoachAI.Windows;

/// <summary>
/// Ascending ladder; ToString() gives "R0".."R5", which is what prompts and evidence records carry.
/// </summary>
internal enum AudienceRelationshipLevel { R0, R1, R2, R3, R4, R5 }

internal enum AudienceHostRelationship { Unknown, NewFollower, Occasional, Frequent, OldFollower }

internal enum AudienceConversationMode { OneToOne, PersonalToRoom, RoomTopic, HighLoadOnly }

/// <summary>
/// Pending must stay 0: the classifier's FirstOrDefault falls back to default(AudienceRoleKind).
/// </summary>
internal enum AudienceRoleKind { Pending, ContentSeed, EmotionalConnector, AtmosphereConnector, StableCompanion, Supporter, CoreCoCreator, BoundarySensitive }

internal enum RoomConversationLoad { Low, Medium, High, SpecialHigh }

internal enum RelationshipTaskState { Candidate, Selected, Generated, Published, Executed, Success, Completed, Neutral, Paused, Expired, Discarded, Boundary }

internal sealed record AudienceObservation(string Type, string Text, long TimestampMs);

/// <summary>
/// One viewer's observable evidence in the current live session. The level only rises on evidence:
/// R1 first effective comment, R2 a positive response after the host executed a reminder, R3 two
/// such responses, R4 five direct comments and a new positive response after a gift or a reply to
/// another viewer, R5 the host's confirmation as an old follower.
/// </summary>
internal sealed class AudienceRelationshipCard
{
    internal static readonly string[] BoundaryWords = ["别谢我", "不用谢我", "别点名", "不要点名", "别叫我", "别cue我", "不要cue我", "别提我", "不要提我"];
    internal static readonly string[] ContinuationWords = ["继续讲", "接着讲", "后面呢", "然后呢", "接着说", "继续说"];
    private static readonly string[] GoalWords = ["已关注", "关注了", "点了关注", "灯牌", "粉丝团"];
    private readonly List<AudienceObservation> observations = [];
    private bool executedAwaitingResponse;
    private bool wasAbsent;
    private int positiveResponses;
    private long lastSupportMs;
    private int? lastRank;

    public AudienceRelationshipCard(string identityKey, string stableUserId, string displayName, long now)
    {
        IdentityKey = identityKey;
        DisplayName = displayName;
        FirstSeenMs = now;
        IdentityConfidence = string.IsNullOrWhiteSpace(stableUserId) ? "中：仅按昵称识别，同名观众可能合并" : "高：平台用户ID";
    }

    public string IdentityKey { get; }
    public string DisplayName { get; private set; }
    public string IdentityConfidence { get; }
    public AudienceRelationshipLevel RelationshipLevel { get; private set; }
    public AudienceRoleKind PrimaryRole { get; set; }
    public AudienceRoleKind SecondaryRole { get; set; }
    public string RoleConfidence { get; set; } = "";
    public string InteractionState { get; set; } = "待观察";
    public IReadOnlyList<AudienceObservation> Observations => observations;
    public bool BoundaryActive { get; private set; }
    public string BoundaryEvidence { get; private set; } = "";
    public bool ContentContinuationPreferred { get; private set; }
    public int DirectEffectiveCommentCount { get; private set; }
    public int PeerReplyCount { get; private set; }
    public long FirstSeenMs { get; }
    public bool HasReturnedThisSession { get; private set; }
    public int SessionGiftCount { get; private set; }
    public bool IsCurrentlyPresent { get; private set; }
    public string CurrentTaskId { get; private set; } = "";
    public long LastDirectCommentMs { get; private set; }
    public long CooldownUntilMs { get; set; }
    public long PausedUntilMs { get; set; }
    public bool GoalCompleted { get; private set; }

    /// <summary>
    /// Reminders published for this viewer since the level last rose; the planner caps it.
    /// </summary>
    public int RoundsAtLevel { get; private set; }

    public void ObservePresence(string displayName, long now, bool present)
    {
        Rename(displayName);
        // Only a viewer seen leaving earlier in this session counts as returning.
        if (present && !IsCurrentlyPresent && wasAbsent)
        {
            HasReturnedThisSession = true;
            Add("return", "本场离开后又回来", now);
        }
        wasAbsent |= IsCurrentlyPresent && !present;
        IsCurrentlyPresent = present;
    }

    public void ObserveVisibleRank(string displayName, int? rank, long now)
    {
        Rename(displayName);
        if (rank is > 0 && rank != lastRank)
        {
            Add("visible_rank", $"榜单第{rank}位", now);
        }
        lastRank = rank;
    }

    /// <summary>
    /// Returns false for comments that carry no expression (one repeated character, emoji only).
    /// </summary>
    public bool ObserveComment(GateCommentSignal comment, long now)
    {
        var body = (comment.Body ?? "").Trim();
        var text = Normalize(body);
        if (text.Where(char.IsLetterOrDigit).Distinct().Count() < 2)
        {
            return false;
        }
        Rename(comment.UserName);
        var at = comment.TimestampMs ?? now;
        if (comment.IsAudienceReply)
        {
            PeerReplyCount++;
            lastSupportMs = Math.Max(lastSupportMs, at);
            Add("peer_reply", body, at);
            return true;
        }
        DirectEffectiveCommentCount++;
        LastDirectCommentMs = Math.Max(LastDirectCommentMs, at);
        Add("direct_comment", body, at);
        Raise(AudienceRelationshipLevel.R1);
        if (ContainsAny(text, BoundaryWords))
        {
            BoundaryActive = true;
            BoundaryEvidence = body;
        }
        ContentContinuationPreferred |= ContainsAny(text, ContinuationWords);
        return true;
    }

    public void ObserveGift(string giftName, int value, long timestampMs)
    {
        SessionGiftCount++;
        lastSupportMs = Math.Max(lastSupportMs, timestampMs);
        Add("gift", "送出" + giftName, timestampMs);
    }

    public void ConfirmRelationship(AudienceHostRelationship relationship, long now)
    {
        Add("host_confirmation", DescribeHostRelationship(relationship), now);
        if (relationship == AudienceHostRelationship.OldFollower)
        {
            Raise(AudienceRelationshipLevel.R5);
        }
    }

    public void RegisterPublished(AudienceRelationshipActionBrief action, long now)
    {
        if (!string.Equals(CurrentTaskId, action.TaskId, StringComparison.Ordinal))
        {
            CurrentTaskId = action.TaskId;
            RoundsAtLevel++;
        }
    }

    public void RegisterExecuted(string spokenLine, long now)
    {
        executedAwaitingResponse = true;
        Add("host_executed", spokenLine, now);
    }

    public void RegisterPositiveResponse(string response, long now)
    {
        Add("positive_response", response, now);
        // A response counts toward the ladder only once per executed reminder.
        if (!executedAwaitingResponse)
        {
            return;
        }
        executedAwaitingResponse = false;
        positiveResponses++;
        GoalCompleted |= ContainsAny(Normalize(response), GoalWords);
        Raise(positiveResponses >= 2 ? AudienceRelationshipLevel.R3 : AudienceRelationshipLevel.R2);
        if (RelationshipLevel >= AudienceRelationshipLevel.R3 && DirectEffectiveCommentCount >= 5
            && lastSupportMs > 0 && lastSupportMs < now)
        {
            Raise(AudienceRelationshipLevel.R4);
        }
    }

    public void RegisterUnexecuted(long now)
    {
        executedAwaitingResponse = false;
        Add("host_unexecuted", "提醒未确认被主播执行", now);
    }

    /// <summary>
    /// The newest observations of the last ten minutes, as labelled lines.
    /// </summary>
    public IReadOnlyList<string> RecentEvidence(long now, int maxItems = 6)
    {
        return observations
            .Where(item => now - item.TimestampMs is >= 0 and <= 600_000)
            .TakeLast(maxItems)
            .Select(item => $"{Label(item.Type)}：{item.Text}")
            .ToArray();
    }

    public bool HasFreshDirectComment(long now)
        => LastDirectCommentMs > 0 && now - LastDirectCommentMs is >= 0 and <= 30_000;

    public string LatestDirectText()
        => observations.LastOrDefault(item => item.Type == "direct_comment")?.Text ?? "";

    public static string Normalize(string? text) => (text ?? "").Trim().ToLowerInvariant();

    public static bool ContainsAny(string text, params string[] keywords)
        => keywords.Any(keyword => text.Contains(keyword, StringComparison.Ordinal));

    public static string DescribeHostRelationship(AudienceHostRelationship relationship) => relationship switch
    {
        AudienceHostRelationship.NewFollower => "新粉",
        AudienceHostRelationship.Occasional => "偶尔来",
        AudienceHostRelationship.Frequent => "经常来",
        AudienceHostRelationship.OldFollower => "老粉",
        _ => "关系不确定",
    };

    private void Raise(AudienceRelationshipLevel level)
    {
        if (level > RelationshipLevel)
        {
            RelationshipLevel = level;
            RoundsAtLevel = 0;
        }
    }

    private void Rename(string? displayName)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            DisplayName = displayName!.Trim();
        }
    }

    private void Add(string type, string text, long timestampMs)
    {
        observations.Add(new AudienceObservation(type, text, timestampMs));
        if (observations.Count > 80)
        {
            observations.RemoveAt(0);
        }
    }

    private static string Label(string type) => type switch
    {
        "direct_comment" => "弹幕",
        "peer_reply" => "回复其他观众",
        "gift" => "支持",
        "positive_response" => "回应",
        "host_executed" => "主播已说",
        "host_unexecuted" => "未执行",
        "host_confirmation" => "主播确认",
        "return" => "回访",
        _ => "榜单",
    };
}

/// <summary>
/// The one relationship action the local system picked; the model only renders it. TaskId stays the
/// same while the action is only a candidate.
/// </summary>
internal sealed record AudienceRelationshipActionBrief(
    string TaskId,
    string IdentityKey,
    string DisplayName,
    string AiRelationshipLevel,
    string ConversationMode,
    string UniqueGoal,
    string CurrentCannotDo,
    string TaskState,
    IReadOnlyList<string> RecentEvidence);

/// <summary>
/// One line of captures/audience_relationship.jsonl (written snake_case by the evidence store).
/// </summary>
internal sealed record AudienceRelationshipEvidenceRecord(
    long TimestampMs,
    string LiveSessionId,
    string EventType,
    string IdentityKey,
    string DisplayName,
    string RelationshipLevel,
    string PrimaryRole,
    string TaskId,
    string State,
    string Reason,
    IReadOnlyList<string> Evidence);
