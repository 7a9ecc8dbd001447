/*
 * Keeps one relationship card per audience member for the current live session and updates the
 * cards from each signal frame. Observe reads JSON lists for online audience, visible rank and
 * recent gifts from the frame's keyword map, adds the fresh comments, and returns the cards it
 * touched. The Confirm and Mark methods, EmitSnapshot and EmitTransition find a card by display
 * name, update it and report through the optional evidence sink. The card map, the seen-gift keys
 * and the session id are shared state, and all three are cleared whenever a frame carries a
 * different session id.
 */
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal sealed class AudienceRelationshipTracker
{
    /// <summary>
    /// Optional callback; when it is null, Emit does nothing and no evidence is reported.
    /// </summary>
    private readonly Action<AudienceRelationshipEvidenceRecord>? _evidenceSink;
    /// <summary>
    /// Keyed by identity key: "id:" plus the stable user id when one is known, otherwise "name:"
    /// plus the normalized display name.
    /// </summary>
    private readonly Dictionary<string, AudienceRelationshipCard> _cards =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Dedup keys for gifts already handled, kept until the next Reset.
    /// </summary>
    private readonly HashSet<string> _seenGiftKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts empty, so a frame with no session id does not trigger a reset on the first Observe.
    /// </summary>
    private string _liveSessionId = "";

    public AudienceRelationshipTracker(Action<AudienceRelationshipEvidenceRecord>? evidenceSink = null)
    {
        _evidenceSink = evidenceSink;
    }

    /// <summary>
    /// A view over the live dictionary values, not a copy.
    /// </summary>
    public IReadOnlyCollection<AudienceRelationshipCard> Cards => _cards.Values;

    public string LiveSessionId => _liveSessionId;

    public void Reset(string sessionId = "")
    {
        _cards.Clear();
        _seenGiftKeys.Clear();
        // A null session id is stored as empty, so later ordinal comparisons in Observe still
        // work.
        _liveSessionId = sessionId ?? "";
    }

    public IReadOnlyList<AudienceRelationshipCard> Observe(
        SignalFrame frame,
        IReadOnlyList<GateCommentSignal> freshComments,
        long now)
    {
        var sessionId = GetString(frame, "live.session_id");
        // Any change of session id, including one to or from an empty id, discards every card and
        // seen gift key.
        if (!string.Equals(sessionId, _liveSessionId, StringComparison.Ordinal))
        {
            Reset(sessionId);
        }

        HashSet<AudienceRelationshipCard> changed = [];
        var onlineAudience = ParseRank(frame, "commerce.online_audience_json");
        var onlineNames = onlineAudience
            .Select(item => item.UserName)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToHashSet(StringComparer.Ordinal);
        foreach (var viewer in onlineAudience)
        {
            var card = GetOrCreate(
                viewer.UserName,
                "",
                now);
            card.ObservePresence(viewer.UserName, now, true);
            changed.Add(card);
        }

        // Cards still marked present whose display name is missing from this frame's online list
        // are marked absent. These departures are not added to the returned set.
        foreach (var departed in _cards.Values.Where(item =>
                     item.IsCurrentlyPresent && !onlineNames.Contains(item.DisplayName)))
        {
            departed.ObservePresence(departed.DisplayName, now, false);
        }

        foreach (var viewer in ParseRank(frame, "commerce.visible_rank_json"))
        {
            if (string.IsNullOrWhiteSpace(viewer.UserName)) continue;
            {
                var card = GetOrCreate(
                    viewer.UserName,
                    "",
                    now);
                card.ObserveVisibleRank(viewer.UserName, viewer.Rank, now);
                changed.Add(card);
            }
        }

        // Comments carry a user id, so they can produce an "id:" card separate from the "name:"
        // card that the rank lists create for the same viewer.
        foreach (var chatMessage in freshComments)
        {
            var card = GetOrCreate(
                chatMessage.UserName,
                chatMessage.UserId,
                now);
            // The card is reported only when ObserveComment returns true.
            if (card.ObserveComment(chatMessage, now))
                changed.Add(card);
        }

        foreach (var giftEvent in ParseRank(frame, "commerce.recent_gifts_json"))
        {
            if (string.IsNullOrWhiteSpace(giftEvent.UserName) || giftEvent.TimestampMs is not > 0)
            {
                continue;
            }
            var giftKey = $"{giftEvent.UserName}|{giftEvent.GiftName}|{giftEvent.Quantity}|{giftEvent.Value}|{giftEvent.TimestampMs}";
            // Add runs first, so a gift that is too old is still recorded as seen and is not
            // checked again. For example, with now = 100_000 and a timestamp of 5_000 the age is
            // 95_000, which is over 90_000, so the gift is skipped. A timestamp later than now
            // gives a negative age and is skipped too.
            if (!_seenGiftKeys.Add(giftKey) ||
                now - giftEvent.TimestampMs.Value is < 0 or > 90_000)
            {
                continue;
            }
            var card = GetOrCreate(
                giftEvent.UserName,
                "",
                now);
            card.ObserveGift(giftEvent.GiftName ?? "礼物支持", giftEvent.Value, giftEvent.TimestampMs.Value);
            changed.Add(card);
        }

        // The HashSet makes each card appear once even when several sources touched it in the same
        // frame.
        return [.. changed];
    }

    public AudienceRelationshipCard? Find(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return null;
        // Linear scan using the trimmed name and an ordinal comparison. If several cards share a
        // display name, the first one enumerated wins.
        return _cards.Values.FirstOrDefault(item =>
            string.Equals(item.DisplayName, displayName.Trim(), StringComparison.Ordinal));
    }

    public bool Confirm(string displayName, AudienceHostRelationship relationship, long now)
    {
        var card = Find(displayName);
        if (card is null) return false;
        card.ConfirmRelationship(relationship, now);
        Emit(
            card,
            now,
            "host_confirmation",
            "",
            "completed",
            AudienceRelationshipCard.DescribeHostRelationship(relationship),
            card.RecentEvidence(now, 8));
        return true;
    }

    public void MarkPublished(AudienceRelationshipActionBrief action, long now)
    {
        var card = Find(action.DisplayName);
        if (card is null) return;
        card.RegisterPublished(action, now);
        Emit(card, now, "reminder_published", action.TaskId, "published", action.UniqueGoal, action.RecentEvidence);
    }

    public void MarkExecuted(string taskId, string displayName, string spokenLine, long now)
    {
        var card = Find(displayName);
        // A blank task id skips the task check; any other id must match the card's current task.
        if (card is null ||
            (!string.IsNullOrWhiteSpace(taskId) &&
             !string.Equals(card.CurrentTaskId, taskId, StringComparison.Ordinal)))
            return;
        card.RegisterExecuted(spokenLine, now);
        Emit(card, now, "reminder_executed", taskId, "executed", spokenLine, card.RecentEvidence(now, 8));
    }

    public void MarkPositiveResponse(string taskId, string displayName, string response, long now)
    {
        var card = Find(displayName);
        if (card is null ||
            (!string.IsNullOrWhiteSpace(taskId) &&
             !string.Equals(card.CurrentTaskId, taskId, StringComparison.Ordinal)))
            return;
        card.RegisterPositiveResponse(response, now);
        Emit(card, now, "audience_positive_response", taskId, "positive_response", response, card.RecentEvidence(now, 8));
    }

    public void MarkObservationEnded(AudienceRelationshipActionBrief action, long now, bool executed)
    {
        var card = Find(action.DisplayName);
        if (card is null) return;
        // Only the unexecuted case changes the card. An executed reminder with no response is just
        // reported, and both outcomes use the "neutral" state.
        if (!executed) card.RegisterUnexecuted(now);
        Emit(
            card,
            now,
            executed ? "audience_no_response" : "reminder_unexecuted",
            action.TaskId,
            "neutral",
            executed ? "主播已执行但观众无明确反馈" : "未确认主播执行，不能假设动作已完成",
            card.RecentEvidence(now, 8));
    }

    public void EmitSnapshot(AudienceRelationshipCard card, long now, string reason)
    {
        Emit(card, now, "viewer_state_snapshot", card.CurrentTaskId, "observed", reason, card.RecentEvidence(now, 8));
    }

    public void EmitTransition(AudienceRelationshipActionBrief action, long now, string state, string reason)
    {
        var card = Find(action.DisplayName);
        if (card is null) return;
        Emit(card, now, "task_transition", action.TaskId, state, reason, action.RecentEvidence);
    }

    private AudienceRelationshipCard GetOrCreate(string displayName, string stableUserId, long now)
    {
        var normalized = (displayName ?? "").Trim();
        var stable = (stableUserId ?? "").Trim();
        // The prefixes keep ids and names in separate key spaces, so an id can never collide with
        // a name.
        var key = !string.IsNullOrWhiteSpace(stable) ? "id:" + stable : "name:" + AudienceRelationshipCard.Normalize(normalized);
        if (_cards.TryGetValue(key, out var existing))
        {
            return existing;
        }
        var card = new AudienceRelationshipCard(key, stable, normalized, now);
        _cards[key] = card;
        // Each new card reports its identity confidence as the reason, with no evidence.
        Emit(card, now, "viewer_candidate_created", "", "candidate", card.IdentityConfidence, []);
        return card;
    }

    private void Emit(AudienceRelationshipCard card, long now, string eventType, string taskId, string state, string reason, IReadOnlyList<string> evidence)
    {
        _evidenceSink?.Invoke(new AudienceRelationshipEvidenceRecord(
            now, _liveSessionId, eventType, card.IdentityKey, card.DisplayName,
            card.RelationshipLevel.ToString(), card.PrimaryRole.ToString(), taskId,
            state, reason, [.. evidence.TakeLast(8)]));
    }

    private static IReadOnlyList<AiCommercialRankInput> ParseRank(SignalFrame frame, string key)
    {
        var raw = GetString(frame, key);
        // A missing or blank value gives an empty list without parsing.
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<AiCommercialRankInput>();
        try
        {
            return JsonSerializer.Deserialize<AiCommercialRankInput[]>(
                       raw,
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
                   Array.Empty<AiCommercialRankInput>();
        }
        catch
        {
            return Array.Empty<AiCommercialRankInput>();
        }
    }

    private static string GetString(SignalFrame frame, string key)
    {
        // A missing key reads as an empty string, never null.
        return frame.KeywordMap.TryGetValue(key, out var value) ? value : "";
    }
}
