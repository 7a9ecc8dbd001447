/*
 * Turns each signal frame into scene candidates that carry relationship context. Evaluate feeds
 * fresh comments into a tracker that is shared with the reminder queue, reclassifies the changed
 * viewer cards and assesses room load. It then filters and enriches the incoming candidates and
 * adds boundary interrupts, per-viewer relationship steps and a shared room topic.
 * Relationship-type candidates go into the queue rather than straight out. The result holds the
 * immediate candidates plus at most one queued reminder. The Mark* callbacks report later progress
 * back to the queue, and AudioSegmentIds builds readable audio segment identifiers.
 */
namespace LiveCoachAI.Windows;

internal sealed class AudienceRelationshipSystem
{
    /// <summary>
    /// Candidates with these trigger types are diverted into the reminder queue instead of being
    /// returned directly. The match is ordinal, so it is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> RelationshipTriggerTypes = new(StringComparer.Ordinal)
    {
        "high_potential_viewer_conversation",
        "low_density_audience_opportunity",
        "audience_relationship_step",
    };

    private readonly AudienceRelationshipOptions options;
    private readonly AudienceRelationshipTracker tracker;
    private readonly RelationshipActionPlanner planner;
    private readonly RoomConversationOrchestrator orchestrator;
    private readonly RelationshipReminderQueue queue;
    private readonly AudienceRoleClassifier roleClassifier = new();
    /// <summary>
    /// Holds the plan from the latest Evaluate. MarkPublished reads its load and falls back to
    /// Medium before the first evaluation or after Reset.
    /// </summary>
    private RoomConversationPlan? lastRoomPlan;

    public AudienceRelationshipSystem(
        AudienceRelationshipOptions? options = null,
        Action<AudienceRelationshipEvidenceRecord>? evidenceSink = null)
    {
        this.options = options ?? AudienceRelationshipOptions.FromEnvironment();
        // The same tracker instance is handed to the queue, so queued reminders see the same cards
        // that Evaluate updates.
        tracker = new AudienceRelationshipTracker(evidenceSink);
        planner = new RelationshipActionPlanner(this.options);
        orchestrator = new RoomConversationOrchestrator(this.options);
        queue = new RelationshipReminderQueue(this.options, tracker);
    }

    public IReadOnlyCollection<AudienceRelationshipCard> Cards => tracker.Cards;

    /// <summary>
    /// Clears every stateful part together so no card, queued reminder or room plan carries over
    /// into the new session.
    /// </summary>
    public void Reset(string sessionId = "")
    {
        tracker.Reset(sessionId);
        orchestrator.Reset();
        queue.Reset();
        lastRoomPlan = null;
    }

    public IReadOnlyList<HighValueSceneCandidate> Evaluate(
        SignalFrame frame,
        IReadOnlyList<GateCommentSignal> freshComments,
        RealtimeSceneSnapshot? scene,
        AnchorSemanticSnapshot? anchorSemantic,
        IReadOnlyList<HighValueSceneCandidate> existingCandidates,
        long now)
    {
        // Only cards changed by this frame are reclassified and snapshotted. Unchanged cards keep
        // their previous role.
        var changedCards = tracker.Observe(frame, freshComments, now);
        foreach (var card in changedCards)
        {
            roleClassifier.Classify(card, now);
            tracker.EmitSnapshot(card, now, "本场可观察证据更新");
        }

        // Runs after classification so the room assessment sees the roles just updated.
        var room = orchestrator.Assess(frame, tracker.Cards, scene, now);
        lastRoomPlan = room;
        queue.UpdateLoad(room, now);
        queue.ObserveAudienceComments(freshComments, now);
        foreach (var card in changedCards.Where(item => item.BoundaryActive))
        {
            queue.MarkBoundary(card.DisplayName, now);
        }

        var result = new List<HighValueSceneCandidate>();
        var relationshipCandidates = new List<HighValueSceneCandidate>();

        // Under SpecialHigh load, incoming candidates outside AllowedDuringSpecialHigh are dropped
        // before enrichment.
        var specialHigh = room.Load == RoomConversationLoad.SpecialHigh;
        foreach (var candidate in existingCandidates)
        {
            if (specialHigh && !AllowedDuringSpecialHigh(candidate))
            {
                continue;
            }
            var enriched = EnrichCandidate(candidate, room, now);
            if (RelationshipTriggerTypes.Contains(enriched.TriggerType))
            {
                relationshipCandidates.Add(enriched);
            }
            else
            {
                result.Add(enriched);
            }
        }

        // Adds an interrupt only for boundary cards that also have a fresh direct comment, and at
        // most one per display name. Its score of 126 is above every relationship-step score.
        foreach (var card in changedCards
                     .Where(item => item.BoundaryActive && item.HasFreshDirectComment(now)))
        {
            if (!result.Any(item => item.TriggerType == "viewer_attention_boundary"
                                    && string.Equals(item.TargetName, card.DisplayName, StringComparison.Ordinal)))
            {
                var interrupt = planner.Plan(card, room, now, "viewer_attention_boundary");
                result.Add(new HighValueSceneCandidate(
                    "viewer_attention_boundary",
                    "viewer_attention_boundary:" + card.IdentityKey,
                    126,
                    180_000,
                    "explicit relationship boundary overrides ordinary conversion",
                    card.DisplayName,
                    card.BoundaryEvidence,
                    RelationshipAction: interrupt,
                    Evidence: card.RecentEvidence(now),
                    CommentReceivedAtMs: card.LastDirectCommentMs));
            }
        }

        // Built from the unfiltered input, so a viewer whose candidate was dropped under
        // SpecialHigh still gets no new relationship step in this call.
        var existingRelationshipTargets = existingCandidates
            .Select(item => item.TargetName)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToHashSet(StringComparer.Ordinal);

        // Boundary cards are excluded here because the loop above already covers them. A planner
        // result of null means no step is added.
        foreach (var card in changedCards.Where(item =>
                     item.HasFreshDirectComment(now) && !item.BoundaryActive))
        {
            if (existingRelationshipTargets.Contains(card.DisplayName))
            {
                continue;
            }
            var brief = planner.Plan(card, room, now);
            if (brief is not null)
            {
                relationshipCandidates.Add(new HighValueSceneCandidate(
                    "audience_relationship_step",
                    "audience_relationship:" + card.IdentityKey,
                    ScoreFor(card.RelationshipLevel),
                    options.SameViewerCooldownFor(room.Load),
                    $"relationship_step; level={card.RelationshipLevel}; role={card.PrimaryRole}; mode={brief.ConversationMode}",
                    card.DisplayName,
                    card.LatestDirectText(),
                    RelationshipAction: brief,
                    Evidence: card.RecentEvidence(now),
                    CommentReceivedAtMs: card.LastDirectCommentMs));
            }
        }

        // When a shared topic exists, the four listed question and persona types are removed from
        // the direct result. The topic is queued with score 72 and an empty target name.
        var roomTopic = planner.PlanRoomTopic(freshComments, room, now);
        if (roomTopic is not null)
        {
            result.RemoveAll(item => item.TriggerType is "high_value_question"
                or "persona_evaluation" or "small_room_emotional_connection"
                or "small_room_persona_recognition");
            relationshipCandidates.Add(new HighValueSceneCandidate(
                "audience_relationship_step",
                "audience_relationship:" + roomTopic.TaskId,
                72,
                options.GlobalCooldownFor(room.Load),
                "high_load_shared_topic",
                "",
                roomTopic.UniqueGoal,
                RelationshipAction: roomTopic,
                Evidence: roomTopic.RecentEvidence,
                CommentReceivedAtMs: now));
        }

        // Only candidates with a brief can be queued. Enriched relationship candidates whose
        // planner returned null are silently dropped.
        foreach (var candidate in relationshipCandidates)
        {
            if (candidate.RelationshipAction is not null)
            {
                queue.Enqueue(candidate, candidate.RelationshipAction, now);
            }
        }
        // Lets the queue know about briefs that bypass it through the direct result.
        foreach (var candidate in result.Where(item => item.RelationshipAction is not null))
        {
            queue.TrackImmediateSelection(candidate, candidate.RelationshipAction!, now);
        }

        // Boundary interrupts added above count as urgent, as do urgent types kept from the input
        // and a recently speaking anchor.
        var hasUrgentGeneral = result.Any(IsImmediateOrWaitingHighValue)
            || anchorSemantic?.IsAnchorRecentlySpeaking == true;
        // The queue contributes at most one reminder per evaluation.
        var ordinaryReminder = queue.Select(room, now, hasUrgentGeneral);
        if (ordinaryReminder is not null)
        {
            result.Add(ordinaryReminder);
        }
        return result;
    }

    public void MarkGenerated(HighValueSceneGateDecision decision, long now)
    {
        if (decision.RelationshipAction is not null)
        {
            queue.MarkGenerated(decision.RelationshipAction, now);
        }
    }

    /// <summary>
    /// Discarding the circle members' personal tasks happens before the null-brief check, so it
    /// runs even when the decision has no relationship action.
    /// </summary>
    public void MarkPublished(HighValueSceneGateDecision decision, long now)
    {
        if (decision.CoreAudienceCircle is not null)
        {
            queue.DiscardTargets(decision.CoreAudienceCircle.Members.Select(item => item.Name).ToHashSet(StringComparer.Ordinal),
                now, "核心圈层合并提醒已经覆盖成员个人任务");
        }
        if (decision.RelationshipAction is null)
        {
            return;
        }
        queue.MarkPublished(decision.RelationshipAction, lastRoomPlan?.Load ?? RoomConversationLoad.Medium, now);
    }

    public void MarkExecuted(ReminderExecutionSignal signal)
    {
        queue.MarkExecuted(signal);
    }

    public bool ConfirmRelationship(string displayName, AudienceHostRelationship relationship, long now)
    {
        return tracker.Confirm(displayName, relationship, now);
    }

    /// <summary>
    /// Returns the candidate unchanged when it has no target, when no card matches, or when the
    /// planner returns null. Otherwise it returns a copy made with `with` that carries the brief.
    /// The card is reclassified first so the brief uses its current role.
    /// </summary>
    private HighValueSceneCandidate EnrichCandidate(
        HighValueSceneCandidate candidate,
        RoomConversationPlan room,
        long now)
    {
        if (string.IsNullOrWhiteSpace(candidate.TargetName))
        {
            return candidate;
        }
        var card = tracker.Find(candidate.TargetName);
        if (card is null)
        {
            return candidate;
        }
        roleClassifier.Classify(card, now);
        var brief = planner.Plan(card, room, now, candidate.TriggerType);
        return brief is null ? candidate : candidate with { RelationshipAction = brief };
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the keyword check applies only to
    /// high_value_question and content_continuation. For example, a high_value_question whose
    /// normalized text contains "pk" passes, while one without any listed keyword is dropped. Gift
    /// and support types pass through a case-insensitive substring match.
    /// </summary>
    private static bool AllowedDuringSpecialHigh(HighValueSceneCandidate candidate)
    {
        return candidate.TriggerType is "audio_failure" or "visual_failure"
            or "viewer_attention_boundary" or "core_fan_departure" or "link_mic_round_gap"
            || candidate.TriggerType.Contains("gift", StringComparison.OrdinalIgnoreCase)
            || candidate.TriggerType.Contains("support", StringComparison.OrdinalIgnoreCase)
            || candidate.TriggerType is "high_value_question" or "content_continuation"
                && AudienceRelationshipCard.ContainsAny(
                    AudienceRelationshipCard.Normalize(candidate.TargetText),
                    "pk", "比分", "票", "对面", "惩罚", "连麦", "麦上");
    }

    /// <summary>
    /// An exact list with no substring matching, so a gift type missing from this list does not
    /// mark the evaluation as urgent.
    /// </summary>
    private static bool IsImmediateOrWaitingHighValue(HighValueSceneCandidate candidate)
    {
        return candidate.TriggerType is "audio_failure" or "visual_failure"
            or "viewer_attention_boundary" or "core_fan_departure" or "major_fresh_gift"
            or "accumulated_high_value_gift" or "hidden_high_value_gift"
            or "concentrated_high_value_support" or "gift_with_high_value_comment"
            or "high_value_question" or "content_continuation";
    }

    /// <summary>
    /// Maps R5 to R2 onto 86 down to 74, and any other level onto 68. That default sits below the
    /// room topic's 72.
    /// </summary>
    private static int ScoreFor(AudienceRelationshipLevel level) => level switch
    {
        AudienceRelationshipLevel.R5 => 86,
        AudienceRelationshipLevel.R4 => 82,
        AudienceRelationshipLevel.R3 => 78,
        AudienceRelationshipLevel.R2 => 74,
        _ => 68,
    };
}

internal static class AudioSegmentIds
{
    /// <summary>
    /// Joins sanitized parts with colons. For example, source "mic 1", start 1000 and path
    /// "C:\rec\seg-01.wav" give "mic_1:1000:seg_01".
    /// </summary>
    public static string From(string source, long startTimestampMs, string wavPath)
    {
        return $"{Sanitize(source)}:{startTimestampMs}:{Sanitize(Path.GetFileNameWithoutExtension(wavPath))}";
    }

    /// <summary>
    /// Replaces each character that is not a Unicode letter or digit with '_' and then trims
    /// underscores at both ends. If the result is empty, as it is for "" or "--", it returns
    /// "unknown".
    /// </summary>
    private static string Sanitize(string value)
    {
        var safe = new string(value.Select(character =>
            char.IsLetterOrDigit(character) ? character : '_').ToArray()).Trim('_');
        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }
}
