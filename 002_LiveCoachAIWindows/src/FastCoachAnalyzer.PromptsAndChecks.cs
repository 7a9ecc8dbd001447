using System.Text.Json;
using System.Text.RegularExpressions;

namespace LiveCoachAI.Windows;

internal sealed partial class FastCoachAnalyzer
{
    /// <summary>
    /// Similarity at or above this against any recent skeleton counts as a repeat. For example,
    /// 0.72 is reached when about three quarters of the character pairs are shared.
    /// </summary>
    private const double RepetitionThreshold = 0.72;

    /// <summary>
    /// Appended to the main, retry and auxiliary prompts, so the model sees the same limits that
    /// TryGetFactBoundaryViolation enforces afterwards.
    /// </summary>
    private const string SharedRules =
        "只用输入里的事实，数字照抄，不推断PK胜负；不说等级和贡献热度，不把关系猜测当事实；"
        + "不念内部目标；do_not_claim 里的内容不得出现；单人直播不提PK和连麦；不说“稍后确认礼物”之类的话。";

    /// <summary>
    /// Whole numbers and decimals match as one token, so "3.5" is a single match rather than "3"
    /// and "5".
    /// </summary>
    private static readonly Regex NumberPattern = new(@"\d+(?:\.\d+)?", RegexOptions.Compiled);
    private static readonly Regex LevelPattern = new(@"(?i)lv\.?\s*\d+|\d+\s*级|等级|贡献(?:值|热度|榜)|热度值", RegexOptions.Compiled);
    /// <summary>
    /// These words are rejected only when the card's facts text does not already contain them.
    /// </summary>
    private static readonly string[] RelationshipWords = ["老粉", "铁粉", "真爱粉", "老朋友", "老观众", "老熟人", "常客", "榜一"];
    private static readonly string[] PkOutcomeWords = ["赢了", "输了", "领先", "落后", "反超", "获胜", "稳赢"];
    private static readonly string[] MetaWords = ["teleprompter", "JSON", "{", "}", "提词", "主播："];

    private static readonly string[] GiftEvents =
        ["major_fresh_gift", "hidden_high_value_gift", "accumulated_high_value_gift", "concentrated_high_value_support", "gift_with_high_value_comment"];

    // FastCoachAnalyzer.cs sends the competition at once for most of these; the rest wait a delay.
    private static readonly string[] HighRiskEvents =
    [
        "link_mic_round_gap", "persona_evaluation", "core_audience_circle_active", "accumulated_high_value_gift",
        "concentrated_high_value_support", "small_room_emotional_connection", "high_value_question",
        "high_potential_viewer_conversation", "low_density_audience_opportunity", "audience_relationship_step",
        "content_continuation", "solo_content_void", "major_fresh_gift", "hidden_high_value_gift",
        "small_room_persona_recognition", "anchor_positive_momentum", "gift_with_high_value_comment",
        "viewer_attention_boundary", "core_fan_departure"
    ];

    // Per category: 当前直播间 (<= 42), 观众感受与可能收益 (<= 54), 执行情绪 (<= 54), two wordings
    // each so a repeat of the last reminder can be avoided. {0} is the viewer.
    private static readonly Dictionary<string, string[][]> FieldFallbacks = new()
    {
        ["gift"] = [["{0}刚送出支持，正等主播回应", "{0}的支持刚到，房间在看主播怎么接"], ["被及时看见，支持者更愿意留下来", "真诚回应让这份支持被珍惜，关系更稳"], ["真诚温暖60%｜先感谢再展开", "真诚温暖55%｜点到为止"]],
        ["question"] = [["{0}提了一个问题，正在等回答", "{0}的问题还没被接住"], ["问题被认真接住，提问的人更愿意继续聊", "回答清楚了，其他观众也会跟着参与"], ["认真专注50%｜先回应再追问", "轻松自然45%｜像聊天一样回答"]],
        ["boundary"] = [["有观众不想被点名，需要照顾分寸", "有观众表达了边界，先稳住氛围"], ["边界被尊重，观众才放心留下", "不追问不点名，房间更安心"], ["稳定克制35%｜保持距离", "平和克制30%｜不点名"]],
        ["departure"] = [["{0}可能要离开了，值得好好道别", "{0}准备走了，正是收尾的时候"], ["好好道别，对方下次更想回来", "被记住的感觉会让人再回来"], ["温暖不舍50%｜简短道别", "轻松温暖45%｜留个念想"]],
        ["technical"] = [["观众反馈了技术问题", "技术反馈需要先确认"], ["先确认问题，观众会觉得被重视", "回应及时，观众更愿意等一等"], ["简短可靠40%｜先确认再检查", "冷静可靠35%｜边说边查"]],
        ["content"] = [["内容节奏到了可以展开的点", "房间在等下一段内容"], ["内容接得顺，观众更愿意停留", "话题有延续，新来的人也能跟上"], ["轻松投入55%｜顺着话题展开", "自然专注50%｜先接住再推进"]],
        ["audience"] = [["{0}在认真互动，值得接住", "{0}的发言有来有回，可以聊深一点"], ["被理解的感觉会让观众更愿意参与", "接住一个人，全场都看到被重视"], ["亲切自然50%｜一对一回应", "温暖真诚55%｜先接住再展开"]]
    };

    private static string BuildMainReminderSystemPrompt(ReminderDecisionCard card)
        => MainPrompt(card, "你是直播间提词助手，替主播写一句马上能说出口的话（口语，40字内）。");

    private static string BuildHighRiskCompetitionSystemPrompt(ReminderDecisionCard card)
        => MainPrompt(card, "这是高风险时刻，求稳：宁可朴素也不越界，替主播写一句马上能说出口的话（口语，30字内）。");

    private static string BuildMainReminderRetrySystemPrompt(string previousLine, string reason, ReminderDecisionCard card)
    {
        // The text after the last ':' is the offending term. For example,
        // "fact_boundary:relationship_guess:老粉" gives "老粉". A reason without ':' adds no term, and
        // an empty reason falls back to the repetition wording.
        var term = reason.Contains(':') ? reason[(reason.LastIndexOf(':') + 1)..].Trim() : "";
        return "【主句重写】上一句「" + previousLine + "」不能用："
               + (string.IsNullOrWhiteSpace(reason) ? "和最近的提醒说法重复" : reason) + "。"
               + (term.Length > 0 ? "不要出现「" + term + "」。" : "")
               + "请换一种说法重写。" + MainPrompt(card, "");
    }

    private static string BuildAuxiliaryReminderSystemPrompt(ReminderDecisionCard card)
        => "【方向建议】主句已经显示给主播，现在补充说明。事件：" + card.EventLabel + "。只输出 JSON："
           + """{"immediate_benefit":"当前直播间的状况，42字内","follow_up_direction":"观众感受与可能收益，54字内","delivery_cue":"执行情绪，如 真诚温暖60%｜先接住再展开","directions":[{"direction_type":"person_to_room 或 one_to_one 或 return_to_main","applicable_when":"什么情况下用","action_text":"主播要做的事","example_text":"一句示范","rank":1}]}"""
           + "。文字里不要写字段名或标签词。" + SharedRules;

    private static string BuildAuxiliaryRepairSystemPrompt(ReminderDecisionCard card, string error)
        => "【方向修复】上次输出不能用（" + Trim(error, 80) + "）。" + BuildAuxiliaryReminderSystemPrompt(card);

    private static string MainPrompt(ReminderDecisionCard card, string lead)
    {
        var facts = FactsOf(card);
        var question = GetQuestionAnswerMode(card) switch
        {
            "known_fact" => "问题有已知事实：用 available_facts 作答。",
            "current_preference" => "问的是主播此刻的偏好：请主播按当下感受回答，不替主播编答案。",
            "general_explanation" => "可以做一句简短的常识解释。",
            "open_boundary" => "没有可用事实：坦白说不确定，把话题交还给观众，不编答案。",
            _ => ""
        };
        // The scene is named only when it has at least one sample. A scene with zero samples would
        // give the model an empty label.
        return "【提词主句】" + lead + "事件：" + card.EventLabel + "（" + card.EventType + "）。为什么是现在：" + card.WhyNow + "。"
               + (facts.Scene is { SampleCount: > 0 } scene ? "场景：" + scene.Label + "。" : "")
               + question + SharedRules + "只输出 JSON：{\"teleprompter_line\":\"…\"}";
    }

    private static bool TryResolveMainCandidate(string content, ReminderDecisionCard card, out string line, out string formatReason)
    {
        var root = TryParseObject(content);
        // A missing or non-string teleprompter_line passes null, which CleanLine turns into "", so
        // it is reported as missing rather than throwing.
        line = CleanLine(root is { } value && value.TryGetProperty("teleprompter_line", out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString()
            : null);
        // A missing line is checked before length. 90 characters is the same ceiling the fallback
        // cues are trimmed to.
        formatReason = line.Length == 0 ? "main_parse_error: missing_teleprompter_line" : line.Length > 90 ? "main_parse_error: line_too_long" : "";
        if (formatReason.Length > 0)
        {
            line = "";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The single '&amp;' is deliberate. It always runs TryResolveMainCandidate, so `line` is
    /// definitely assigned even when the request failed. The fact and response checks still
    /// short-circuit.
    /// </summary>
    private static bool TryGetUsableMainCandidate(FastAdvicePartResult result, ReminderDecisionCard card, out string line)
        => result.Success
           & TryResolveMainCandidate(result.Content, card, out line, out _)
           && !TryGetFactBoundaryViolation(line, card, out _)
           && !TryGetMainResponseViolation(line, card, out _);

    private static bool TryGetFactBoundaryViolation(string line, ReminderDecisionCard card, out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var facts = FactsOf(card);
        // Forbidden items match regardless of case, so a claim written in different letter case is
        // still caught.
        var claim = facts.Forbidden.FirstOrDefault(item => line.Contains(item, StringComparison.OrdinalIgnoreCase));
        var level = LevelPattern.Match(line);
        var guess = RelationshipWords.FirstOrDefault(word => line.Contains(word, StringComparison.Ordinal) && !facts.Text.Contains(word, StringComparison.Ordinal));
        // A percentage is the delivery intensity ("稳定克制35%"), not a fact.
        var number = NumberPattern.Matches(line).Cast<Match>().FirstOrDefault(match => !facts.Numbers.Contains(match.Value)
            && !(match.Index + match.Length < line.Length && line[match.Index + match.Length] is '%' or '％'));
        var outcome = PkOutcomeWords.FirstOrDefault(word => line.Contains(word, StringComparison.Ordinal) && !facts.Text.Contains(word, StringComparison.Ordinal));
        var multiHost = facts.IsSolo
            ? new[] { "PK", "连麦" }.FirstOrDefault(word => line.Contains(word, StringComparison.OrdinalIgnoreCase))
            : null;
        // Only the first reason in this order is reported. The "kind:value" shape is what the
        // retry prompt splits on.
        reason = claim != null ? "do_not_claim:" + claim
            : level.Success ? "level_or_contribution:" + level.Value
            : guess != null ? "relationship_guess:" + guess
            : number != null ? "unverified_number:" + number.Value
            : outcome != null ? "pk_outcome_inferred:" + outcome
            : multiHost != null ? "solo_scene:" + multiHost
            : ContainsUnverifiedGiftFollowUp(line) ? "unverified_gift_follow_up"
            : "";
        reason = reason.Length > 0 ? "fact_boundary:" + reason : "";
        return reason.Length > 0;
    }

    private static bool TryGetMainResponseViolation(string line, ReminderDecisionCard card, out string reason)
    {
        var facts = FactsOf(card);
        var meta = MetaWords.FirstOrDefault(word => line.Contains(word, StringComparison.OrdinalIgnoreCase));
        // The checks run in this order, and only the first hit is reported. known_fact is enforced
        // only when the facts text is longer than one character. The line must then share at least
        // one character pair with it. open_boundary requires a hedge or a question back to the
        // viewer.
        reason = meta != null ? "response:meta_text:" + meta
            : line.Trim().Length < 4 ? "response:too_short"
            : card.EventType == "viewer_attention_boundary" && facts.Names.FirstOrDefault(name => line.Contains(name, StringComparison.Ordinal)) is { } named
                ? "response:boundary_named:" + named
            : GetQuestionAnswerMode(card) == "known_fact" && card.AvailableFacts.Length > 1 && Similarity(line, card.AvailableFacts) == 0
                ? "response:known_fact_unused"
            : GetQuestionAnswerMode(card) == "open_boundary"
              && !Regex.IsMatch(line, "不确定|说不准|不知道|不好说|没法|[?？]|你觉得|你们觉得|你呢")
                ? "response:open_boundary_answered"
            : "";
        return reason.Length > 0;
    }

    /// <summary>
    /// The core-circle line speaks to the room: no prohibited pattern, no roll call of several
    /// members, no levels or contribution heat.
    /// </summary>
    private static bool TryGetCoreCircleFormViolation(string line, ReminderDecisionCard card, out string reason)
    {
        reason = "";
        var circle = card.Decision.CoreAudienceCircle;
        if (string.IsNullOrWhiteSpace(line) || card.EventType != "core_audience_circle_active" || circle == null)
        {
            return false;
        }

        // Null patterns count as none. Fragments shorter than two characters are ignored, so a
        // stray single character from splitting never blocks a line.
        var prohibited = Regex.Split(circle.ProhibitedPatterns ?? "", "[、，,；;/|\n]")
            .Select(item => item.Trim())
            .FirstOrDefault(item => item.Length >= 2 && line.Contains(item, StringComparison.Ordinal));
        // Naming one member is allowed. Two or more named members count as a roll call.
        var named = circle.Members.Select(member => CleanName(member.Name)).Count(name => name.Length > 0 && line.Contains(name, StringComparison.Ordinal));
        reason = prohibited != null ? "core_circle:prohibited:" + prohibited
            : named >= 2 ? "core_circle:roll_call"
            : LevelPattern.IsMatch(line) ? "core_circle:level_or_heat"
            : "";
        return reason.Length > 0;
    }

    private static FastCoachAuxiliaryAdvice ParseAuxiliaryAdvice(string content, ReminderDecisionCard card)
    {
        if (TryParseObject(content) is not { } root)
        {
            return FastCoachAuxiliaryAdvice.Empty;
        }

        static string Text(JsonElement element, string name)
            => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
        // Each side field is cut to its display length first, then cleared if it breaks the fact
        // boundary.
        string Side(string name, int max)
        {
            var text = Trim(Text(root, name), max);
            return TryGetFactBoundaryViolation(text, card, out _) ? "" : text;
        }

        // Non-object entries are dropped. A rank that is missing or not an int32 becomes 0.
        var directions = root.TryGetProperty("directions", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.Object)
                .Select(item => new ReminderDirectionPayload(
                    Text(item, "direction_type"),
                    Text(item, "applicable_when"),
                    Text(item, "action_text"),
                    Text(item, "example_text"),
                    item.TryGetProperty("rank", out var rank) && rank.TryGetInt32(out var value) ? value : 0))
                .ToArray()
            : Array.Empty<ReminderDirectionPayload>();
        return new FastCoachAuxiliaryAdvice(
            Side("immediate_benefit", 42),
            Side("follow_up_direction", 54),
            Side("delivery_cue", 54),
            ReminderPresentationPolicy.NormalizeDirections(directions));
    }

    private static bool TryGetDirectionFactBoundaryViolation(IReadOnlyList<ReminderDirectionPayload> directions, ReminderDecisionCard card, out string reason)
    {
        reason = "";
        foreach (var direction in directions)
        {
            // The three texts are checked as one string. The reason returned comes from the first
            // direction that fails, and direction_type is not checked.
            if (TryGetFactBoundaryViolation($"{direction.ApplicableWhen} {direction.ActionText} {direction.ExampleText}", card, out reason))
            {
                return true;
            }
        }

        return false;
    }

    private static (bool Repeated, double Similarity) EvaluateExpressionRepetition(string skeleton, IReadOnlyList<string> recentSkeletons)
    {
        // An empty skeleton or no history gives similarity 0, which is never a repeat.
        var similarity = string.IsNullOrWhiteSpace(skeleton) || recentSkeletons.Count == 0
            ? 0
            : recentSkeletons.Max(item => Similarity(skeleton, item));
        return (similarity >= RepetitionThreshold, similarity);
    }

    /// <summary>
    /// The line's wording with the variable parts taken out: viewer names become "@", numbers "#",
    /// punctuation and spaces go.
    /// </summary>
    private static string BuildMainExpressionSkeleton(string line, ReminderDecisionCard card)
        => BuildLegacyExpressionSkeleton(FactsOf(card).Names.Aggregate(line ?? "", (text, name) => text.Replace(name, "@")));

    /// <summary>
    /// Punctuation is removed before numbers are replaced. For example, "1,000" and "1.5" become
    /// "1000" and "15", and each then becomes one "#".
    /// </summary>
    private static string BuildLegacyExpressionSkeleton(string line)
        => NumberPattern.Replace(Regex.Replace(line ?? "", @"[\p{P}\p{S}\s]", ""), "#");

    private static string GetQuestionAnswerMode(ReminderDecisionCard card) => card.QuestionMode;

    private static bool ShouldUseHighRiskMainCompetition(string eventType) => HighRiskEvents.Contains(eventType);

    private static bool TryBuildTechnicalSafeFallback(string eventType, out string cue)
    {
        cue = eventType switch
        {
            "audio_failure" => "声音好像有点问题，我马上检查一下，大家稍等。",
            "visual_failure" => "画面好像卡住了，我马上检查一下，大家稍等。",
            _ => ""
        };
        return cue.Length > 0;
    }

    private static bool TryBuildHighRiskSafeFallback(ReminderDecisionCard card, out string cue)
    {
        var name = FactsOf(card).Names.FirstOrDefault() ?? "";
        // Events that are not high-risk get no cue. Every high-risk event falls through to a cue,
        // using the viewer's name when there is one.
        cue = !ShouldUseHighRiskMainCompetition(card.EventType) ? ""
            : GiftEvents.Contains(card.EventType) ? $"谢谢{FirstNonEmpty(name, "大家")}的支持，这份心意我收到了。"
            : card.EventType == "viewer_attention_boundary" ? "收到，我不点名，我们接着聊现在的内容。"
            : card.EventType == "core_fan_departure" ? $"{FirstNonEmpty(name, "要走的朋友")}先去忙，回来我们接着聊。"
            : card.EventType == "high_value_question" ? $"{FirstNonEmpty(name, "这位朋友")}这个问题问得好，我认真想一下再回答你。"
            : card.EventType == "link_mic_round_gap" ? "这一轮先喘口气，下一轮我们一起把节奏带起来。"
            : card.EventType == "core_audience_circle_active" ? BuildCoreCircleSafeFallback(card)
            : name.Length > 0 ? $"{name}，你说的我看到了，我们接着聊。"
            : "谢谢大家都在，我们接着聊刚才的话题。";
        cue = Trim(cue, 90);
        return cue.Length > 0;
    }

    private static string BuildCoreCircleSafeFallback(ReminderDecisionCard card)
    {
        // Evidence drops a leading "speaker:" prefix of up to 20 characters and is cut to 16
        // characters. The last piece that is at least two characters and passes the fact check is
        // used. A null circle or no such piece gives the generic line.
        var evidence = card.Decision.CoreAudienceCircle?.Members
            .SelectMany(member => member.RecentEvidence)
            .Select(item => Trim(Regex.Replace(item, @"^[^:：]{1,20}[:：]\s*", ""), 16))
            .LastOrDefault(item => item.Length >= 2 && !TryGetFactBoundaryViolation(item, card, out _));
        return evidence == null
            ? "刚才大家聊得很投入，我们就顺着这个话题一起往下聊。"
            : $"刚才大家聊到「{evidence}」，这个我们一起接着聊。";
    }

    private static string SelectImmediateBenefitFallback(ReminderDecisionCard card, IReadOnlyList<RecentReminderReference> recentReminders)
        => SelectFallback(card, 0, recentReminders.Select(item => item.ImmediateBenefit));

    private static string SelectCommercialValueFallback(ReminderDecisionCard card, IReadOnlyList<RecentReminderReference> recentReminders)
        => SelectFallback(card, 1, recentReminders.Select(item => item.FollowUpDirection));

    private static string DeliveryCueFallback(ReminderDecisionCard card, IReadOnlyList<RecentReminderReference> recentReminders)
        => SelectFallback(card, 2, recentReminders.Select(item => item.DeliveryCue));

    private static string SelectFallback(ReminderDecisionCard card, int field, IEnumerable<string> recentTexts)
    {
        var type = card.EventType;
        // Events not listed here fall into "audience". The index `field` must be 0, 1 or 2 to
        // match the three rows of FieldFallbacks.
        var category = GiftEvents.Contains(type) ? "gift"
            : type == "high_value_question" ? "question"
            : type == "viewer_attention_boundary" ? "boundary"
            : type == "core_fan_departure" ? "departure"
            : type is "audio_failure" or "visual_failure" ? "technical"
            : type is "content_continuation" or "solo_content_void" or "anchor_positive_momentum" or "persona_evaluation" or "small_room_persona_recognition" or "link_mic_round_gap" ? "content"
            : "audience";
        var who = FirstNonEmpty(FactsOf(card).Names.FirstOrDefault(), "有观众");
        var options = FieldFallbacks[category][field].Select(item => string.Format(item, who)).ToArray();
        var recent = new HashSet<string>(recentTexts.Where(item => !string.IsNullOrWhiteSpace(item)), StringComparer.Ordinal);
        // The first wording not shown recently is returned. When both were shown, the first is
        // reused. The comparison is exact, after the name has been filled in.
        return options.FirstOrDefault(item => !recent.Contains(item)) ?? options[0];
    }

    /// <summary>
    /// A side field that is blank, breaks the fact boundary or repeats the last reminders word for
    /// word is replaced by a local one; all three are cut to their display lengths.
    /// </summary>
    private static FastCoachParsedAdvice RepairGenericExplanationFields(FastCoachParsedAdvice parsed, ReminderDecisionCard card, IReadOnlyList<RecentReminderReference> recentReminders)
    {
        // A value is kept when it is non-blank, not an exact (trimmed) repeat and within the fact
        // boundary. Otherwise the local fallback is used as is.
        string Repair(string value, IEnumerable<string> recent, string fallback, int max)
            => string.IsNullOrWhiteSpace(value) || recent.Contains(value.Trim()) || TryGetFactBoundaryViolation(value, card, out _)
                ? fallback
                : Trim(value, max);
        return parsed with
        {
            LiveRoomDiagnosis = Repair(parsed.LiveRoomDiagnosis, recentReminders.Select(item => item.ImmediateBenefit), SelectImmediateBenefitFallback(card, recentReminders), 42),
            WhyItMatters = Repair(parsed.WhyItMatters, recentReminders.Select(item => item.FollowUpDirection), SelectCommercialValueFallback(card, recentReminders), 54),
            NextMove = Repair(parsed.NextMove, recentReminders.Select(item => item.DeliveryCue), DeliveryCueFallback(card, recentReminders), 54)
        };
    }

    /// <summary>
    /// Dice similarity of the two texts' character pairs, 0..1.
    /// </summary>
    private static double Similarity(string left, string right)
    {
        // Pairs are a set, so repeated pairs count once. A text of one character has no pairs. For
        // example, "你好吗" against "你好呀" shares only "你好", giving 2×1/(2+2) = 0.5.
        static HashSet<string> Pairs(string text) => new(Enumerable.Range(0, Math.Max(0, text.Length - 1)).Select(index => text.Substring(index, 2)));
        var a = Pairs(left);
        var b = Pairs(right);
        return a.Count + b.Count == 0 ? 0 : 2.0 * a.Count(b.Contains) / (a.Count + b.Count);
    }

    internal static JsonElement? TryParseObject(string? content)
    {
        var text = content ?? "";
        // Taking the span from the first '{' to the last '}' tolerates prose or code fences around
        // the JSON.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(text.Substring(start, end - start + 1));
            // The element is cloned because the document is disposed on return. A top-level array
            // or scalar gives null.
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string CleanLine(string? value)
    {
        // Line breaks become spaces and surrounding straight or Chinese quotes are removed. Each
        // label prefix is then stripped at most once, in this order.
        var line = (value ?? "").ReplaceLineEndings(" ").Trim().Trim('"', '“', '”', '「', '」').Trim();
        foreach (var label in new[] { "AI建议：", "建议：" })
        {
            line = line.StartsWith(label, StringComparison.Ordinal) ? line[label.Length..].Trim() : line;
        }

        return line;
    }

    /// <summary>
    /// A viewer name without the "LvN" level that comment lines carry.
    /// </summary>
    private static string CleanName(string? name)
        => Regex.Replace(name ?? "", @"(?i)\s*lv\.?\s*\d+\s*", "").Trim();
}
