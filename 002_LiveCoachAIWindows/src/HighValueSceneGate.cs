/*
 * Runs the gate under one lock shared by all public members, because frames, transcripts, page
 * confirmations and publishing call from different threads. A change of live session id wipes
 * every seen set, history, pending candidate and cooldown before the frame is read. Comments and
 * gifts are deduplicated by composite keys and kept per viewer for 60 s. The gift detector runs
 * first and removes from comment detection any viewer whose gift carried their comment. Cooldown
 * lengths are recorded when candidates are offered, but applied only when CommitCooldown is
 * called.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using static LiveCoachAI.Windows.AudienceRelationshipCard;

namespace LiveCoachAI.Windows;

/// <summary>
/// Decides, frame by frame, whether something in the room is worth interrupting the host for.
/// Comments and gifts are read once, turned into candidates that stay pending for
/// CandidateMaxAgeMs, passed through the relationship system, and the best candidate not cooling
/// down is returned. Only CommitCooldown (the reminder reached the host) starts a cooldown.
/// </summary>
internal sealed class HighValueSceneGate
{
    /// <summary>
    /// A comment already older than this when first seen is ignored, and history and gifts drop
    /// entries older than 60 s of frame time.
    /// </summary>
    private const long HistoryMs = 60_000;
    /// <summary>
    /// A single gift worth at least this much is a major or hidden gift candidate on its own.
    /// </summary>
    private const int MajorGiftValue = 520;
    private static readonly string[] AudioWords = ["没声音", "没有声音", "听不到", "听不见", "没声", "声音断"];
    private static readonly string[] VisualWords = ["黑屏", "画面卡", "卡住了", "画面不动", "没画面", "看不到画面", "花屏"];
    private static readonly string[] DepartureWords = ["先睡", "睡觉了", "先走了", "先下了", "先撤", "拜拜", "晚安", "明天见"];
    private static readonly string[] RecognitionWords = ["像你这样", "你这样的", "这样的主播", "应该不多", "不多见", "很少见", "难得"];
    private static readonly string[] TraitWords = ["温柔", "真诚", "分寸", "嘴硬", "心软", "可爱", "靠谱", "善良", "实在", "耐心", "有趣", "不糊弄"];
    private static readonly string[] EmotionWords = ["别难过", "辛苦", "心疼", "加油", "陪你", "抱抱", "有点累", "没关系", "我在听", "别哭"];
    private static readonly string[] MomentumWords = ["听懂了", "状态真好", "说得好", "讲得好", "很清楚", "好懂", "有道理"];
    private static readonly string[] QuestionWords = ["?", "？", "为什么", "怎么", "什么", "哪", "多久", "吗"];
    /// <summary>
    /// Splits a chat row into an optional leading level, an optional bracketed tag, the name, an
    /// optional trailing level, and the body after a half-width or full-width colon. For example,
    /// "Lv3 [VIP] Amy: hi: there" gives level Lv3, name Amy and body "hi: there".
    /// </summary>
    private static readonly Regex DisplayComment = new(@"^(?:(?<lv>Lv\d+)\s+)?(?:\[[^\]]*\]\s+)?(?<name>.+?)(?:\s+(?<lv2>Lv\d+))?\s*[:：]\s*(?<body>.+)$", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly object sync = new();
    private readonly AudienceRelationshipOptions options;
    private readonly AudienceRelationshipSystem system;
    private readonly bool shadowMode;
    /// <summary>
    /// Maps a "text|timestamp" key to the frame time it was first seen; entries older than ten
    /// minutes are forgotten. Rows from the visible list carry timestamp 0, so an identical row
    /// counts only once in ten minutes.
    /// </summary>
    private readonly Dictionary<string, long> seenComments = new(StringComparer.Ordinal);
    /// <summary>
    /// Gift keys are not pruned during a session; they are emptied only on a session change or
    /// Reset.
    /// </summary>
    private readonly HashSet<string> seenGifts = new(StringComparer.Ordinal);
    /// <summary>
    /// Per viewer name, recent comment bodies within HistoryMs. Failure reporters, gift-comment
    /// merging, the core circle and repeated themes all read it.
    /// </summary>
    private readonly Dictionary<string, List<GateCommentHistory>> history = new(StringComparer.Ordinal);
    /// <summary>
    /// Last level seen on a viewer's own chat row; LevelOf prefers it to rank data.
    /// </summary>
    private readonly Dictionary<string, string> levels = new(StringComparer.Ordinal);
    private readonly List<GateGiftRollupEvent> gifts = [];
    private readonly List<PendingGateCandidate> pending = [];
    /// <summary>
    /// Remembers the cooldown length of each offered key so a later CommitCooldown can apply it; a
    /// key that was never offered defaults to 60 s.
    /// </summary>
    private readonly Dictionary<string, long> cooldownMs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> cooldownUntil = new(StringComparer.Ordinal);
    /// <summary>
    /// Until this time, every candidate scoring below 90 counts as cooling.
    /// </summary>
    private long topicProtectedUntilMs;
    private string sessionId = "";

    /// <summary>
    /// Without options, settings are read from the environment. The evidence sink is handed to the
    /// relationship system.
    /// </summary>
    public HighValueSceneGate(AudienceRelationshipOptions? options = null, Action<AudienceRelationshipEvidenceRecord>? evidenceSink = null, bool shadowMode = false)
    {
        this.options = options ?? AudienceRelationshipOptions.FromEnvironment();
        system = new AudienceRelationshipSystem(this.options, evidenceSink);
        this.shadowMode = shadowMode;
    }

    /// <summary>
    /// ToArray copies the cards under the lock, so callers can enumerate them while frames keep
    /// arriving.
    /// </summary>
    public IReadOnlyCollection<AudienceRelationshipCard> AudienceCards
    {
        get
        {
            lock (sync)
            {
                return system.Cards.ToArray();
            }
        }
    }

    /// <summary>
    /// Comments are read from comment.events_json (text and timestamp_ms), or else from the visible
    /// comment list; gifts from commerce.recent_gifts_json and a viewer's contribution from the
    /// session gift rank and the visible rank.
    /// </summary>
    public HighValueSceneGateDecision Evaluate(SignalFrame frame, AdviceEvent? currentAdvice, ContentFlowSnapshot? content, RealtimeSceneSnapshot? scene, AnchorSemanticSnapshot? anchorSemantic, AnchorTopicMemorySnapshot? topicMemory)
    {
        // Detection, transcripts (execution), the page (confirmation) and publishing call in from
        // different threads.
        lock (sync)
        {
            return EvaluateLocked(frame, currentAdvice, content, scene, anchorSemantic, topicMemory);
        }
    }

    private HighValueSceneGateDecision EvaluateLocked(SignalFrame frame, AdviceEvent? currentAdvice, ContentFlowSnapshot? content, RealtimeSceneSnapshot? scene, AnchorSemanticSnapshot? anchorSemantic, AnchorTopicMemorySnapshot? topicMemory)
    {
        // Only the shadow component check may run on a mock frame; real frames must be ready.
        var notReady = shadowMode && frame.SourceType == "Mock" ? "" : ReadinessProblem(frame);
        if (notReady.Length > 0)
        {
            return None(notReady);
        }
        var now = frame.TimestampMs;
        var session = Get(frame, SignalMetadata.LiveSessionId);
        // Any change of live session id clears all gate state and resets the relationship system
        // before this frame's comments and gifts are read.
        if (!string.Equals(session, sessionId, StringComparison.Ordinal))
        {
            Clear(session);
        }
        // Comments must be read before gifts are detected, because DetectGifts looks in each
        // giver's history for a matching comment.
        var fresh = TakeFreshComments(frame, now);
        var freshGifts = TakeFreshGifts(frame, now);
        // Session and visible ranks are concatenated; Contribution takes the largest value per
        // name across both lists.
        var ranks = Parse<AiCommercialRankInput>(frame, SignalMetadata.CommerceSessionGiftsJson)
            .Concat(Parse<AiCommercialRankInput>(frame, SignalMetadata.CommerceVisibleRankJson)).ToArray();
        var found = new List<HighValueSceneCandidate>();
        var merged = DetectGifts(frame, freshGifts, ranks, anchorSemantic, now, found);
        // Viewers returned as merged are removed from comment detection for this frame, so one
        // viewer's gift and comment produce a single candidate.
        DetectComments(frame, fresh.Where(item => !merged.Contains(item.UserName)).ToArray(), ranks, anchorSemantic, topicMemory, now, found);
        var multiHost = scene?.IsLinkMicActive == true || scene?.IsPkActive == true;
        // Content gaps count only when the anchor is not recently speaking. A solo void applies
        // outside link-mic and PK, and a round gap only inside one.
        if (anchorSemantic?.IsAnchorRecentlySpeaking != true && content is not null)
        {
            if (content is { IsContentVoidCandidate: true, IsSoloLikely: true } && !multiHost)
            {
                found.Add(new("solo_content_void", "solo_content_void", 40, 120_000, content.Reason, EventTimestampMs: now));
            }
            if (content is { IsConversationGapCandidate: true, RecentOtherVoiceSegments: > 0 } && multiHost)
            {
                found.Add(new("link_mic_round_gap", "link_mic_round_gap", 40, 60_000, content.Reason, "", content.RecentOtherVoiceText, EventTimestampMs: now));
            }
        }

        // Pending candidates expire after CandidateMaxAgeMs, and one observed later than the
        // current frame time is dropped as well.
        pending.RemoveAll(item => now < item.ObservedAtMs || now - item.ObservedAtMs > options.CandidateMaxAgeMs);
        foreach (var candidate in found)
        {
            // A new candidate replaces the pending one with the same cooldown key and restarts its
            // age.
            pending.RemoveAll(item => item.Candidate.CooldownKey == candidate.CooldownKey);
            pending.Add(new PendingGateCandidate(candidate, now));
        }
        // The relationship system receives every pending candidate, not just this frame's, and
        // returns the ones it offers.
        var offered = system.Evaluate(frame, fresh, scene, anchorSemantic, pending.Select(item => item.Candidate).ToArray(), now);
        foreach (var candidate in offered)
        {
            // Cooldown lengths are stored for every offered candidate, whether or not it wins this
            // frame.
            cooldownMs[candidate.CooldownKey] = candidate.CooldownMs;
        }
        var ranked = offered.OrderByDescending(item => item.Score).ToArray();
        // OrderByDescending is stable, so equal scores keep the system's order. The first
        // candidate that is neither cooling nor already on screen triggers.
        var open = ranked.FirstOrDefault(item => !IsCooling(item, now) && !IsShowing(item, currentAdvice, now));
        if (open is not null)
        {
            return Decide(open, true, open.Reason);
        }
        // Everything left is cooling down or already on screen: report the best of it as held.
        return ranked.Length == 0 ? None("no_high_value_event") : Decide(ranked[0], false, "cooldown:" + ranked[0].CooldownKey);
    }

    public void Reset()
    {
        lock (sync)
        {
            Clear("");
        }
    }

    public bool ConfirmAudienceRelationship(string displayName, AudienceHostRelationship relationship, long now)
    {
        lock (sync)
        {
            return system.ConfirmRelationship(displayName, relationship, now);
        }
    }

    public void ObserveReminderExecution(ReminderExecutionSignal signal)
    {
        lock (sync)
        {
            system.MarkExecuted(signal);
        }
    }

    public void MarkGenerated(HighValueSceneGateDecision decision, long now)
    {
        lock (sync)
        {
            system.MarkGenerated(decision, now);
        }
    }

    /// <summary>
    /// Called once the reminder was published: its key cools down for the candidate's CooldownMs
    /// (while pending it is reported as "cooldown:key") and every ordinary (score below 90)
    /// reminder waits out TopicProtectionMs.
    /// </summary>
    public void CommitCooldown(HighValueSceneGateDecision decision, long now)
    {
        lock (sync)
        {
            // For example, a major_fresh_gift offered with 45_000 and committed at 100_000 cools
            // until 145_000. Topic protection is restarted by every commit, whatever the score.
            cooldownUntil[decision.CooldownKey] = now + cooldownMs.GetValueOrDefault(decision.CooldownKey, 60_000);
            topicProtectedUntilMs = now + options.TopicProtectionMs;
            system.MarkPublished(decision, now);
        }
    }

    /// <summary>
    /// A reminder may be published only within 30 s of its event; decisions without an event time
    /// are always fresh.
    /// </summary>
    public static bool IsEvidenceFreshForPublish(HighValueSceneGateDecision decision, long nowMs)
        => decision.EventTimestampMs <= 0 || nowMs - decision.EventTimestampMs <= 30_000;

    /// <summary>
    /// Matching is by substring, so any text containing one of QuestionWords, including either form
    /// of question mark, counts.
    /// </summary>
    internal static bool IsQuestion(string text) => ContainsAny(Normalize(text), QuestionWords);

    /// <summary>
    /// Longest run of letters or digits shared by both texts (lower-cased), or "".
    /// </summary>
    internal static string CommonTopic(string first, string second)
    {
        var a = Normalize(first);
        var b = Normalize(second);
        var best = "";
        // Row-by-row dynamic programming: current[j] is the length of the common run ending at
        // a[i-1] and b[j-1], extended from the previous row's diagonal. A mismatch or a character
        // that is not a letter or digit leaves 0, so runs never cross spaces or punctuation. "ab
        // cd" and "xcd" give "cd". Only a strictly longer run replaces best, so on ties the
        // earliest in the first text wins.
        var previous = new int[b.Length + 1];
        for (var i = 1; i <= a.Length; i++)
        {
            var current = new int[b.Length + 1];
            for (var j = 1; j <= b.Length; j++)
            {
                if (a[i - 1] != b[j - 1] || !char.IsLetterOrDigit(a[i - 1]))
                {
                    continue;
                }
                current[j] = previous[j - 1] + 1;
                best = current[j] > best.Length ? a.Substring(i - current[j], current[j]) : best;
            }
            previous = current;
        }
        return best;
    }

    private void Clear(string session)
    {
        seenComments.Clear();
        seenGifts.Clear();
        history.Clear();
        levels.Clear();
        gifts.Clear();
        pending.Clear();
        cooldownMs.Clear();
        cooldownUntil.Clear();
        topicProtectedUntilMs = 0;
        sessionId = session;
        system.Reset(session);
        // RelationshipConfirmationMenu is cleared through a static call, so its state resets along
        // with the gate's.
        RelationshipConfirmationMenu.ClearBlocks();
    }

    /// <summary>
    /// Checks run in order and the first problem is returned: a zero timestamp or Mock source
    /// (ignoring case), no session id, a live status lacking the live marker, and then no viewer,
    /// like, gift or comment activity.
    /// </summary>
    private static string ReadinessProblem(SignalFrame frame)
    {
        if (frame.TimestampMs <= 0 || string.Equals(frame.SourceType, "Mock", StringComparison.OrdinalIgnoreCase))
        {
            return "not_ready:mock_or_initial_frame";
        }
        if (string.IsNullOrWhiteSpace(Get(frame, SignalMetadata.LiveSessionId)))
        {
            return "not_ready:no_live_session_id";
        }
        if (!(frame.LiveStatus ?? "").Contains("直播中"))
        {
            return "not_ready:not_live_status";
        }
        return frame.ViewerCount > 0 || frame.LikeCount > 0 || frame.GiftCount > 0 || frame.CommentList.Count > 0
            ? ""
            : "not_ready:no_live_metrics";
    }

    private List<GateCommentSignal> TakeFreshComments(SignalFrame frame, long now)
    {
        var events = Parse<CommentEventMetadata>(frame, SignalMetadata.CommentEventsJson);
        // Chat rows are display texts ("Lv3 [VIP] name: text" or "name Lv3: text"); without
        // structured events the visible list is read and stamped with the frame time.
        var rows = events.Count > 0
            ? events.Select(item => (Text: item.Text ?? "", At: item.TimestampMs is > 0 ? item.TimestampMs.Value : 0))
            : frame.CommentList.Select(text => (Text: text, At: 0L));
        // Rows the regex cannot split are dropped. The level comes from the leading group when
        // present, else the trailing one, and a row without its own time is stamped with now.
        var items = rows.Select(row => (Row: row, Match: DisplayComment.Match(row.Text.Trim()))).Where(item => item.Match.Success)
            .Select(item => (Key: $"{item.Row.Text}|{item.Row.At}", Name: item.Match.Groups["name"].Value,
                Level: item.Match.Groups["lv"].Success ? item.Match.Groups["lv"].Value : item.Match.Groups["lv2"].Value,
                Body: item.Match.Groups["body"].Value, At: item.Row.At > 0 ? item.Row.At : now));
        // Seen keys older than ten minutes are forgotten before this frame's rows are checked.
        foreach (var key in seenComments.Where(item => now - item.Value > 600_000).Select(item => item.Key).ToArray())
        {
            seenComments.Remove(key);
        }
        var fresh = new List<GateCommentSignal>();
        foreach (var item in items)
        {
            if (seenComments.ContainsKey(item.Key) || string.IsNullOrWhiteSpace(item.Name) || string.IsNullOrWhiteSpace(item.Body))
            {
                continue;
            }
            // A row is marked seen even when it is then skipped as too old, so a backlog row never
            // becomes an event on a later frame.
            seenComments[item.Key] = now;
            // Comments already old when first seen (the page's backlog) are not events.
            if (now - item.At > HistoryMs)
            {
                continue;
            }
            var name = item.Name.Trim();
            var body = item.Body.Trim();
            // A body starting with @ or 回复 is a reply to the name before the first space, colon or
            // comma. Such comments are kept, but marked as audience replies.
            var replyTarget = ReplyTarget(body);
            fresh.Add(new GateCommentSignal(name, item.Level, body, replyTarget.Length > 0, replyTarget, item.At));
            if (!history.TryGetValue(name, out var said))
            {
                history[name] = said = [];
            }
            said.Add(new GateCommentHistory(body, item.At, replyTarget.Length > 0, replyTarget));
            if (item.Level.Length > 0)
            {
                levels[name] = item.Level;
            }
        }
        // History is trimmed after the new comments are added, so every list holds only the last
        // 60 s of frame time.
        foreach (var said in history.Values)
        {
            said.RemoveAll(item => now - item.TimestampMs > HistoryMs);
        }
        return fresh;
    }

    private List<GateGiftRollupEvent> TakeFreshGifts(SignalFrame frame, long now)
    {
        var fresh = new List<GateGiftRollupEvent>();
        foreach (var gift in Parse<AiCommercialRankInput>(frame, SignalMetadata.CommerceRecentGiftsJson))
        {
            // Same identity and age rules as the relationship tracker: a gift counts once, and only
            // within 90 s of being sent.
            if (string.IsNullOrWhiteSpace(gift.UserName) || gift.TimestampMs is not > 0
                || !seenGifts.Add($"{gift.UserName}|{gift.GiftName}|{gift.Quantity}|{gift.Value}|{gift.TimestampMs}")
                || now - gift.TimestampMs.Value is < 0 or > 90_000)
            {
                continue;
            }
            // A missing gift name or quantity becomes a default name or quantity 1, and the hidden
            // flag is judged from the user name.
            fresh.Add(new GateGiftRollupEvent(gift.UserName.Trim(), gift.Level ?? "", gift.GiftName ?? "礼物", gift.Quantity ?? 1, gift.Value,
                gift.TimestampMs.Value, CommercialSignalClassifier.IsHiddenHighLevelUserName(gift.UserName)));
        }
        // gifts keeps every fresh gift from the last 60 s; accumulated and concentrated support
        // both read this window.
        gifts.AddRange(fresh);
        gifts.RemoveAll(item => now - item.TimestampMs > HistoryMs);
        return fresh;
    }

    /// <summary>
    /// Returns the viewers whose gift already carries their comment, so the comment is not a
    /// second reminder.
    /// </summary>
    private HashSet<string> DetectGifts(SignalFrame frame, List<GateGiftRollupEvent> fresh, IReadOnlyList<AiCommercialRankInput> ranks, AnchorSemanticSnapshot? semantic, long now, List<HighValueSceneCandidate> found)
    {
        var merged = new HashSet<string>(StringComparer.Ordinal);
        foreach (var gift in fresh)
        {
            // said is the viewer's latest own comment within 30 s of the gift whose classification
            // is a trigger other than departure or positive momentum.
            var said = history.TryGetValue(gift.UserName, out var list)
                ? list.LastOrDefault(item => !item.IsAudienceReply && Math.Abs(item.TimestampMs - gift.TimestampMs) <= 30_000
                    && ClassifyComment(item.Body, frame.ViewerCount, semantic, now) is not ("" or "core_fan_departure" or "anchor_positive_momentum"))
                : null;
            // recent holds this viewer's gifts from up to 60 s before this gift through the gift
            // itself, which is included because gifts already contains it.
            var recent = gifts.Where(item => item.UserName == gift.UserName && gift.TimestampMs - item.TimestampMs is >= 0 and <= HistoryMs).ToArray();
            var total = recent.Sum(item => item.Value);
            // Triggers in priority order: a matching comment with a gift of at least 100 (score
            // 92, 60 s); a single gift of at least 520 (90, 45 s); two or more recent gifts
            // totalling at least 800 (90, 90 s). For example, 400 then 450 within a minute gives
            // an accumulated candidate of 850.
            var (trigger, score, cooldown) = said is not null && gift.Value >= 100 ? ("gift_with_high_value_comment", 92, 60_000L)
                : gift.Value >= MajorGiftValue ? (gift.IsHidden ? "hidden_high_value_gift" : "major_fresh_gift", 90, 45_000L)
                : recent.Length >= 2 && total >= 800 ? ("accumulated_high_value_gift", 90, 90_000L)
                : ("", 0, 0L);
            if (trigger.Length == 0)
            {
                continue;
            }
            // A giver's comment is merged away only when their gift produced a candidate.
            if (said is not null)
            {
                merged.Add(gift.UserName);
            }
            var accumulated = trigger == "accumulated_high_value_gift";
            // Accumulated candidates report the total and the number of gifts; the others report
            // the single gift's value and quantity.
            found.Add(new HighValueSceneCandidate(trigger, $"{trigger}:{gift.UserName}", score, cooldown,
                $"{gift.GiftName} x{gift.Quantity} value={(accumulated ? total : gift.Value)}", gift.UserName, said?.Body ?? "",
                accumulated ? total : gift.Value, accumulated ? recent.Length : gift.Quantity, gift.IsHidden,
                recent.Select(item => $"{item.UserName} 送出{item.GiftName}").ToArray(), gift.Level, Contribution(ranks, gift.UserName),
                EventTimestampMs: gift.TimestampMs));
        }
        // Concentrated support needs at least three distinct givers in the last 30 s totalling at
        // least 900, and is checked only on frames that brought a new gift. Gifts of 300, 300 and
        // 350 from three viewers give 950.
        var window = gifts.Where(item => now - item.TimestampMs <= 30_000).ToArray();
        var givers = window.Select(item => item.UserName).Distinct().Count();
        if (fresh.Count > 0 && givers >= 3 && window.Sum(item => item.Value) >= 900)
        {
            found.Add(new HighValueSceneCandidate("concentrated_high_value_support", "concentrated_high_value_support", 90, 90_000,
                $"{givers} viewers within 30s total={window.Sum(item => item.Value)}", "", "", window.Sum(item => item.Value), givers, false,
                window.Select(item => $"{item.UserName} 送出{item.GiftName}").ToArray(), EventTimestampMs: window.Max(item => item.TimestampMs)));
        }
        return merged;
    }

    private void DetectComments(SignalFrame frame, IReadOnlyList<GateCommentSignal> fresh, IReadOnlyList<AiCommercialRankInput> ranks, AnchorSemanticSnapshot? semantic, AnchorTopicMemorySnapshot? topicMemory, long now, List<HighValueSceneCandidate> found)
    {
        // Only direct comments, not replies, can trigger. With none this frame, nothing is
        // detected here, failures included.
        var direct = fresh.Where(item => !item.IsAudienceReply).ToArray();
        if (direct.Length == 0)
        {
            return;
        }
        // context is the last six comments of all viewers in time order, each formatted as name
        // and body.
        var context = history.SelectMany(pair => pair.Value.Select(item => (Name: pair.Key, Item: item))).OrderBy(entry => entry.Item.TimestampMs)
            .Select(entry => $"{entry.Name}：{entry.Item.Body}").TakeLast(6).ToArray();
        // A device failure needs two viewers, or one viewer and the frame's own audio flags.
        void AddFailure(string trigger, string[] words, bool deviceSignal)
        {
            // Reporters are viewers with a matching comment in the last 30 s. latest must be a
            // fresh direct comment, so older reports alone do not fire again.
            var reporters = history.Where(pair => pair.Value.Any(item => now - item.TimestampMs <= 30_000 && ContainsAny(Normalize(item.Body), words)))
                .Select(pair => pair.Key).ToArray();
            var latest = direct.LastOrDefault(item => ContainsAny(Normalize(item.Body), words));
            if (latest is not null && (reporters.Length >= 2 || deviceSignal))
            {
                found.Add(new HighValueSceneCandidate(trigger, trigger, 100, 60_000, $"{reporters.Length} viewers report it", "", latest.Body,
                    0, reporters.Length, false, context, EventTimestampMs: latest.TimestampMs ?? now));
            }
        }
        // Audio gets a device signal when the frame says there is no audio input or silence has
        // gone on too long. Visual failure always needs two reporters.
        AddFailure("audio_failure", AudioWords, Flag(frame, SignalMetadata.HasAudioInput) == false || Flag(frame, SignalMetadata.SilentTooLong) == true);
        AddFailure("visual_failure", VisualWords, false);

        foreach (var comment in direct)
        {
            var trigger = ClassifyComment(comment.Body, frame.ViewerCount, semantic, now);
            var card = system.Cards.FirstOrDefault(item => item.DisplayName == comment.UserName);
            // Only a viewer with real weight in this session is a core fan worth a goodbye.
            if (trigger.Length == 0 || trigger == "core_fan_departure" && Contribution(ranks, comment.UserName) < 1000
                && card is not { RelationshipLevel: >= AudienceRelationshipLevel.R3 } && card is not { SessionGiftCount: > 0 })
            {
                continue;
            }
            // Only departure scores 90 or more, so every other comment trigger is held by topic
            // protection after any commit.
            var (score, cooldown) = trigger switch
            {
                "core_fan_departure" => (95, 180_000L),
                "high_value_question" => (78, 90_000L),
                "content_continuation" or "persona_evaluation" => (70, 120_000L),
                "anchor_positive_momentum" => (48, 180_000L),
                _ => (62, 120_000L),
            };
            // At most the last two anchor topic lines from the past ten minutes are attached as
            // evidence for content continuation.
            var anchorLines = (topicMemory?.Items ?? []).Where(item => now - item.TimestampMs is >= 0 and <= 600_000).Select(item => item.Text).TakeLast(2).ToArray();
            // Positive momentum uses one room-wide key, so praise from any viewer shares one
            // cooldown; the other comment triggers are keyed per viewer.
            found.Add(new HighValueSceneCandidate(trigger, trigger == "anchor_positive_momentum" ? trigger : $"{trigger}:{comment.UserName}", score, cooldown,
                trigger + " from comment", comment.UserName, comment.Body, 0, 1, false, context, LevelOf(comment.UserName, ranks), Contribution(ranks, comment.UserName),
                TopicEvidence: trigger != "content_continuation" ? null : new TopicEvidenceBrief(comment.Body, [$"{comment.UserName}：{comment.Body}"], anchorLines,
                    "观众主动要求接着讲", "刚刚", "本场弹幕和主播近期原话", "只顺着刚才讲过的内容往下讲，不新增没讲过的经历",
                    anchorLines.Length == 0 ? "没有主播原话，不能假设刚才讲到哪里" : "主播原话来自语音转写，可能不完整"),
                EventTimestampMs: comment.TimestampMs ?? now));
        }

        // Three or more viewers each talking at least twice within a minute form a core circle in a
        // small room; otherwise one viewer repeating a theme three times is a conversation chance.
        var active = history.Where(pair => pair.Value.Count(item => !item.IsAudienceReply) >= 2).ToArray();
        // active is the set of viewers with at least two direct comments in the 60 s history.
        // Three or more of them in a room at or below MediumViewerMax make the core circle
        // candidate, and the repeated-theme check is skipped.
        if (active.Length >= 3 && frame.ViewerCount <= options.MediumViewerMax)
        {
            var members = active.Select(pair =>
            {
                var card = system.Cards.FirstOrDefault(item => item.DisplayName == pair.Key);
                var level = LevelOf(pair.Key, ranks);
                return new CoreAudienceMemberBrief(pair.Key, level, CommercialSignalClassifier.ClassifyLevel(level).LevelNumber ?? 0, Contribution(ranks, pair.Key),
                    pair.Value.Count(item => !item.IsAudienceReply), pair.Value.Count(item => item.IsAudienceReply), card?.PrimaryRole.ToString() ?? "Pending",
                    card?.RelationshipLevel.ToString() ?? "R0", pair.Value.Select(item => item.Body).TakeLast(4).ToArray(), pair.Value.Max(item => item.TimestampMs));
            }).ToArray();
            found.Add(new HighValueSceneCandidate("core_audience_circle_active", "core_audience_circle_active", 88, 300_000,
                $"{members.Length} viewers keep talking within a minute", "", direct[^1].Body, 0, members.Length, false, context,
                CoreAudienceCircle: new CoreAudienceCircleBrief($"{members.Length}位观众一分钟内持续发言", "把几位观众的原话串成一个共同话题",
                    "让每位发言的观众感到自己的话被接住、在房间里有位置", "一句话串起两三位观众的原话，再抛回给大家", "可以轻叫名字，不逐个感谢，不比较谁贡献多",
                    "接住大家，一起往下聊", "被接住、一起聊", "留存、归属感", "轻松、自然", "下播后可在粉丝群延续这个话题",
                    "不向全场索要关注、点赞或礼物；不念等级和贡献", "有人说别点名或话题转走就停", "核心圈层来自一分钟内的发言次数推测，不是主播确认的关系", members),
                EventTimestampMs: direct[^1].TimestampMs ?? now));
            return;
        }
        foreach (var comment in direct.GroupBy(item => item.UserName).Select(group => group.Last()))
        {
            // history has an entry for this name because every fresh comment was added to it.
            var said = history[comment.UserName].Where(item => !item.IsAudienceReply).Select(item => item.Body).ToArray();
            // A theme needs at least three direct comments. It is the longest shared run of the
            // first two, at least three characters long, and every comment must contain it.
            var theme = said.Length >= 3 ? CommonTopic(said[0], said[1]) : "";
            if (theme.Length < 3 || said.Any(text => !Normalize(text).Contains(theme)))
            {
                continue;
            }
            // A viewer is weighty with a level number of 30 or above or a contribution of at least
            // 1000. Other viewers count only in rooms at or below LowViewerMax.
            var weighty = (CommercialSignalClassifier.ClassifyLevel(LevelOf(comment.UserName, ranks)).LevelNumber ?? 0) >= 30 || Contribution(ranks, comment.UserName) >= 1000;
            if (!weighty && frame.ViewerCount > options.LowViewerMax)
            {
                continue;
            }
            var trigger = weighty ? "high_potential_viewer_conversation" : "low_density_audience_opportunity";
            found.Add(new HighValueSceneCandidate(trigger, $"{trigger}:{comment.UserName}", weighty ? 66 : 60, 240_000,
                $"{said.Length} comments on one theme", comment.UserName, comment.Body, 0, said.Length, false, said, LevelOf(comment.UserName, ranks),
                Contribution(ranks, comment.UserName),
                HighPotentialInteraction: !weighty ? null : new HighPotentialInteractionBrief("repeated_theme", theme, $"连续提到「{theme}」，可能想听主播多讲这一块",
                    "弹幕里不知道先接哪一条", "同一兴趣说了几次还没被接住", $"接住「{theme}」，用正在聊的内容回应", "只引用观众原话，不替主播编造亲身经历", "兴趣来自连续弹幕推测，不是事实"),
                LowDensityOpportunity: weighty ? null : new LowDensityOpportunityBrief("repeated_interest_low_density", "人少时接住主动表达的观众，让房间先聊起来",
                    $"人少的房间里，{comment.UserName}连续{said.Length}次提到「{theme}」", "被接住、有人回应", "留下来、愿意继续说", "轻松、不追问",
                    $"围绕「{theme}」回应对方，再留一个大家都能接的小问题", "只用观众原话，不编造经历和数字", "对方不再接话或话题转走就停", "来自连续弹幕推测"),
                EventTimestampMs: comment.TimestampMs ?? now));
        }
    }

    /// <summary>
    /// The single-comment trigger a text suggests, or "": failures and boundaries are handled
    /// elsewhere, and the small-room types need at most MediumViewerMax viewers.
    /// </summary>
    private string ClassifyComment(string body, int viewers, AnchorSemanticSnapshot? semantic, long now)
    {
        // Checks run in order and the first match wins. Failure and boundary words give nothing.
        // Then come departure, continuation, and a question of six or more characters mentioning 你
        // or 主播. After that, recognition (small room only), a trait said about 你, and emotion
        // (small room only). Momentum counts only within 30 s of anchor speech.
        var text = Normalize(body);
        var smallRoom = viewers <= options.MediumViewerMax;
        if (ContainsAny(text, AudioWords) || ContainsAny(text, VisualWords) || ContainsAny(text, BoundaryWords))
        {
            return "";
        }
        if (ContainsAny(text, DepartureWords))
        {
            return "core_fan_departure";
        }
        if (ContainsAny(text, ContinuationWords))
        {
            return "content_continuation";
        }
        if (IsQuestion(text) && (text.Contains("你") || text.Contains("主播")) && text.Length >= 6)
        {
            return "high_value_question";
        }
        if (smallRoom && ContainsAny(text, RecognitionWords))
        {
            return "small_room_persona_recognition";
        }
        if (text.Contains("你") && ContainsAny(text, TraitWords))
        {
            return "persona_evaluation";
        }
        if (smallRoom && ContainsAny(text, EmotionWords))
        {
            return "small_room_emotional_connection";
        }
        var anchorJustSpoke = semantic is { HasAnchorSpeech: true } && now - semantic.LatestAnchorSpeechMs is >= 0 and <= 30_000;
        return anchorJustSpoke && ContainsAny(text, MomentumWords) ? "anchor_positive_momentum" : "";
    }

    /// <summary>
    /// Cooling means the key's own cooldown has not ended, or topic protection is running and the
    /// score is below 90; scores of 90 and above ignore topic protection.
    /// </summary>
    private bool IsCooling(HighValueSceneCandidate candidate, long now)
        => cooldownUntil.TryGetValue(candidate.CooldownKey, out var until) && now < until
            || candidate.Score < 90 && now < topicProtectedUntilMs;

    /// <summary>
    /// The advice on screen counts as this candidate when it has not expired and its EventId starts
    /// with the trigger, the key and a colon.
    /// </summary>
    private static bool IsShowing(HighValueSceneCandidate candidate, AdviceEvent? advice, long now)
        => advice is not null && advice.ExpiresAtMs > now
            && advice.EventId.StartsWith($"{candidate.TriggerType}:{candidate.CooldownKey}:", StringComparison.Ordinal);

    /// <summary>
    /// The decision time prefers the event timestamp and falls back to CommentReceivedAtMs; the
    /// context falls back to Evidence.
    /// </summary>
    private static HighValueSceneGateDecision Decide(HighValueSceneCandidate c, bool trigger, string reason)
        => new(trigger, c.TriggerType, reason, c.Score, c.CooldownKey, c.TargetName, c.TargetText, c.EventValue, c.EventCount, c.IsHiddenTarget,
            c.ContextComments ?? c.Evidence, c.TargetLevel, c.SessionContribution, c.HighPotentialInteraction, c.LowDensityOpportunity, c.TopicEvidence,
            c.CoreAudienceCircle, c.RelationshipAction, c.EventTimestampMs > 0 ? c.EventTimestampMs : c.CommentReceivedAtMs);

    private static HighValueSceneGateDecision None(string reason) => new(false, "none", reason, 0, "");

    private string LevelOf(string name, IReadOnlyList<AiCommercialRankInput> ranks)
        => levels.TryGetValue(name, out var level) ? level : ranks.FirstOrDefault(item => item.UserName == name)?.Level ?? "";

    /// <summary>
    /// The largest value across all rank rows for the name, or 0 when none match.
    /// </summary>
    private static int Contribution(IReadOnlyList<AiCommercialRankInput> ranks, string name)
        => ranks.Where(item => item.UserName == name).Select(item => item.Value).DefaultIfEmpty(0).Max();

    private static string ReplyTarget(string body)
    {
        // "@Amy hi" gives Amy. An @ or 回复 with no separator after the name, or with one right
        // after the prefix, gives "", and the comment is not a reply.
        var start = body.StartsWith("@", StringComparison.Ordinal) ? 1 : body.StartsWith("回复", StringComparison.Ordinal) ? 2 : -1;
        var end = start < 0 ? -1 : body.IndexOfAny([' ', ':', '：', ',', '，'], start);
        return end > start ? body[start..end].Trim() : "";
    }

    /// <summary>
    /// null when the key is missing or not a boolean, so only an explicit value raises the audio
    /// device signal.
    /// </summary>
    private static bool? Flag(SignalFrame frame, string key) => bool.TryParse(Get(frame, key), out var value) ? value : null;

    private static string Get(SignalFrame frame, string key) => frame.KeywordMap.TryGetValue(key, out var value) ? value ?? "" : "";

    /// <summary>
    /// Missing, blank or malformed JSON all give an empty list, so that source is simply empty for
    /// the frame and Evaluate goes on.
    /// </summary>
    private static IReadOnlyList<T> Parse<T>(SignalFrame frame, string key)
    {
        var raw = Get(frame, key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<T[]>(raw, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
