
/*
 * Builds synthetic probe scenarios for the baseline acceptance run and turns them into
 * fault-injection cases. Each scenario either feeds hand-made frames of comments, gifts and ranks
 * into a fresh HighValueSceneGate, or builds a gate decision directly, and packs the result into a
 * ProbeResult. The fault loops turn each probe into a BaselineCase tagged with a fault mode and
 * append it to the shared records list. Each case is then run through the AI step, and the whole
 * list is written to baseline_cases.jsonl. Case timestamps come from records.Count, so cases added
 * earlier in the run push later ones forward in time.
 */
namespace LiveCoachAI.Windows;

internal static partial class BaselineAcceptanceRunner
{
    /// <summary>
    /// Adds four cases that all use the fault mode "main_timeout". The two relationship cases come
    /// from ProbeRelationshipLevel, and the other two come from the generic Probe. The literal
    /// "fault" is passed to CreateRecord where AddFaultInjectionCases passes the variant letter.
    /// </summary>
    private static async Task AddFourthContextFaultCases(List<BaselineCase> records, string output, long baseNow)
    {
        var cases = new[]
        {
            ("fourth_fault__r5_main_timeout", "audience_relationship_step", (Func<long, string, ProbeResult>)((at, id) => ProbeRelationshipLevel("R5", at, id, false, false))),
            ("fourth_fault__high_load_relationship_main_timeout", "audience_relationship_step", (Func<long, string, ProbeResult>)((at, id) => ProbeRelationshipLevel("R2", at, id, true, false))),
            ("fourth_fault__link_main_timeout", "link_mic_round_gap", (Func<long, string, ProbeResult>)((at, id) => Probe("link_mic_round_gap", "C", at, id))),
            ("fourth_fault__solo_main_timeout", "solo_content_void", (Func<long, string, ProbeResult>)((at, id) => Probe("solo_content_void", "A", at, id))),
        };
        foreach (var c in cases)
        {
            // Spaces cases 300_000 ms apart by counting the rows already in records. For example,
            // with 10 rows present, at = baseNow + 3_000_000. Because the row is added below
            // before the next iteration, every case gets a distinct time.
            var at = baseNow + records.Count * 300_000L;
            // The case id is passed on as the probe's session id as well as the row id.
            var result = c.Item3(at, c.Item1);
            var row = CreateRecord(c.Item1, c.Item2, "fault", c.Item2, result);
            row.RunKind = "fault_injection";
            row.FaultMode = "main_timeout";
            // The row must be in records before WriteJsonl. The full list is passed after each
            // case, so the file grows one case per iteration rather than being written once at the
            // end.
            records.Add(row);
            await RunAiAsync(row, output, currentValueGate: false);
            await WriteJsonl(Path.Combine(output, "baseline_cases.jsonl"), records);
        }
    }

    /// <summary>
    /// Builds a single-frame result without running any gate. The decision is constructed directly
    /// as a triggered "high_value_question" with score 92, keyed "question:fourth", and timestamped
    /// with the comment at at + 3_000. The evidence list is empty, and the scene is a solo
    /// snapshot.
    /// </summary>
    private static ProbeResult QuestionProbe(string caseId, string nickname, string question, string semanticText, long at)
    {
        var comment = Comment(nickname, question, at + 3_000);
        var frame = Frame(caseId, at + 3_000, 5, [comment], [], [], false, null, null);
        // A null, empty or whitespace semanticText yields no anchor snapshot. Otherwise the
        // snapshot is dated 300 ms before the comment.
        var semantic = string.IsNullOrWhiteSpace(semanticText)
            ? null
            : new AnchorSemanticSnapshot(true, semanticText, 1, at + 2_700, false, false, 0.99);
        return new ProbeResult(
            new HighValueSceneGateDecision(true, "high_value_question", "fourth_question_contract", 92, "question:fourth", nickname, question, 0, 0, false, [comment.Text], "", 0, null, null, null, null, null, at + 3_000, null),
            frame,
            [],
            [new { Timestamp = at + 3_000, Type = "question", Content = question }],
            null,
            semantic,
            Solo(at + 3_000),
            []);
    }

    /// <summary>
    /// Has the same shape as QuestionProbe, but the caller chooses the trigger. The decision uses
    /// score 88 and the reason key "semantic:" + trigger. The event records the trigger and the
    /// user, so one helper serves many semantic contract cases.
    /// </summary>
    private static ProbeResult DirectSemanticProbe(string caseId, string trigger, string nickname, string audienceText, string anchorSemanticText, long at)
    {
        var comment = Comment(nickname, audienceText, at + 3_000);
        var frame = Frame(caseId, at + 3_000, 5, [comment], [], [], false, null, null);
        var semantic = string.IsNullOrWhiteSpace(anchorSemanticText)
            ? null
            : new AnchorSemanticSnapshot(true, anchorSemanticText, 1, at + 2_700, false, false, 0.99);
        return new ProbeResult(
            new HighValueSceneGateDecision(true, trigger, "sixth_semantic_contract", 88, "semantic:" + trigger, nickname, audienceText, 0, 0, false, [comment.Text], "", 0, null, null, null, null, null, at + 3_000, null),
            frame,
            [],
            [new { Timestamp = at + 3_000, Type = "semantic_contract", Trigger = trigger, UserName = nickname, Content = audienceText }],
            null,
            semantic,
            Solo(at + 3_000),
            []);
    }

    /// <summary>
    /// Each tuple holds, in order, the case id, the probe trigger, the variant letter and the fault
    /// mode written to the row. Every case goes through Probe, so its gate state comes from that
    /// trigger's scripted frames.
    /// </summary>
    private static async Task AddFaultInjectionCases(List<BaselineCase> records, string output, long baseNow)
    {
        var faults = new[]
        {
            ("high_potential_main_timeout", "high_potential_viewer_conversation", "A", "main_timeout"),
            ("solo_gap_main_timeout", "solo_content_void", "A", "main_timeout"),
            ("link_gap_main_timeout", "link_mic_round_gap", "C", "main_timeout"),
            ("main_json_parse_error", "high_value_question", "A", "main_parse_error"),
            ("aux_parse_retry_recovers", "audience_relationship_step", "A", "auxiliary_parse_error"),
            ("aux_parse_retry_still_fails", "audience_relationship_step", "A", "auxiliary_parse_persistent"),
            ("link_auxiliary_timeout", "link_mic_round_gap", "C", "auxiliary_timeout"),
        };
        foreach (var fault in faults)
        {
            var at = baseNow + records.Count * 300_000L;
            var result = Probe(fault.Item2, fault.Item3, at, fault.Item1);
            var row = CreateRecord(fault.Item1, fault.Item2, fault.Item3, fault.Item2, result);
            row.RunKind = "fault_injection";
            row.FaultMode = fault.Item4;
            records.Add(row);
            await RunAiAsync(row, output, currentValueGate: false);
            await WriteJsonl(Path.Combine(output, "baseline_cases.jsonl"), records);
        }
    }

    /// <summary>
    /// Seeds a new gate with an earlier frame and then builds the trigger's comments, gifts and
    /// ranks. It evaluates the resulting frame, and in variant C it also re-checks the frame during
    /// cooldown. Three triggers evaluate their own frames and return from inside the switch.
    /// Unknown triggers fall through with no comments or gifts.
    /// </summary>
    private static ProbeResult Probe(string trigger, string variant, long now, string session)
    {
        // The gate reports evidence through evidence.Add, so this list holds everything the gate
        // emitted across all evaluations in this probe. Finish receives the list.
        var evidence = new List<AudienceRelationshipEvidenceRecord>();
        // A new gate per probe keeps cooldowns and accumulated state from leaking between cases.
        var gate = new HighValueSceneGate(new AudienceRelationshipOptions(8, 30, 3, 8, 50_000, 60_000, 75_000, 80_000, 150_000, 240_000, 20_000, 60_000, 240_000, 180_000, 90_000, 20_000, 2), evidence.Add, false);
        // Variant A gives 5, B gives 20, and any other variant gives 45. Some triggers below
        // overwrite this after the seed frame has already used it.
        var baseline = variant == "A" ? 5 : variant == "B" ? 20 : 45;
        // Variant C starts with a PK scene and the other variants start with a solo scene, both
        // dated now + 5_000. Only variant C passes this scene to the seed evaluation and keeps it
        // as the working scene.
        var sceneSnapshot = variant == "C" ? Pk(now + 5_000) : Solo(now + 5_000);
        var events = new List<object>();
        // Chooses whose rank entry seeds the gate. Triggers not listed get an empty target and
        // therefore empty rank arrays.
        var target = trigger is "major_fresh_gift" or "small_room_emotional_connection" or "content_continuation" or "anchor_positive_momentum" ? "小暖" :
            trigger is "hidden_high_value_gift" ? "***" :
            trigger is "accumulated_high_value_gift" or "viewer_attention_boundary" or "core_fan_departure" or "persona_evaluation" or "high_potential_viewer_conversation" ? "晚风姐姐" :
            trigger is "gift_with_high_value_comment" or "high_value_question" or "small_room_persona_recognition" or "low_density_audience_opportunity" ? "新来的阿梨" : "";
        var earlierRanks = string.IsNullOrWhiteSpace(target) ? [] : new[] { Rank(target, "Lv18", 0) };
        var currentRanks = string.IsNullOrWhiteSpace(target) ? [] : new[] { Rank(target, "Lv18", 0) };
        // The seed frame sits 1_320_000 ms before now, well ahead of the event frames at now +
        // 3_000 and later.
        var seedTimestamp = now - 1_320_000;
        var current = Frame(session, seedTimestamp, baseline, [], [], [], false, earlierRanks, currentRanks);
        // The seed decision is discarded. Only the gate state and evidence it leaves behind
        // matter.
        gate.Evaluate(current, null, null, variant == "C" ? sceneSnapshot : null, null, null);
        events.Add(new { Timestamp = seedTimestamp, Type = "target_presence_seed", UserName = target, Value = baseline, Content = Load(baseline, 0) });
        // This is only a placeholder. Every path replaces it before Finish: the burst loop, the
        // early returns, or the final Evaluate.
        var decision = new HighValueSceneGateDecision(false, "none", "not_evaluated", 0, "", "", "", 0, 0, false, null, "", 0, null, null, null, null, null, 0, null);
        AnchorSemanticSnapshot? anchorSemantic = null;
        var scene = variant == "C" ? sceneSnapshot : null;

        // Scripted events start 3_000 ms after now. Later comments are offset from here in 100 or
        // 300 ms steps.
        var eventAt = now + 3_000;
        var comments = new List<SimComment>();
        var gifts = new List<AiCommercialRankInput>();
        var currentGifts = new List<AiCommercialRankInput>();
        int burstIndex;
        switch (trigger)
        {
            case "major_fresh_gift":
                gifts.Add(Gift("小暖", "Lv18", 1_200, "星光", eventAt));
                currentGifts.Add(Rank("小暖", "Lv18", 4_600));
                break;
            case "hidden_high_value_gift":
                gifts.Add(Gift("***", "", 1_200, "星光", eventAt));
                currentGifts.Add(Rank("***", "", 3_200));
                break;
            case "accumulated_high_value_gift":
                // Three bursts of 400, 300 and 299 total 999 and arrive at now + 4_000, + 5_000
                // and + 6_000. Each frame carries only its own burst, so any build-up of value has
                // to happen inside the gate. The returned decision is the one from the last burst.
                var giftBursts = new[] { (400, "星光"), (300, "花海"), (299, "守护") };
                for (burstIndex = 0; burstIndex < giftBursts.Length; burstIndex++)
                {
                    var burst = giftBursts[burstIndex];
                    eventAt += 1_000;
                    var gift = Gift("晚风姐姐", "Lv38", burst.Item1, burst.Item2, eventAt);
                    gifts = [gift];
                    // The PK flag is true only for variant C, which matches the scene chosen at
                    // the start.
                    current = Frame(session, eventAt, baseline, [], gifts, [Rank("晚风姐姐", "Lv38", 3_900)], variant == "C", earlierRanks, currentRanks);
                    decision = gate.Evaluate(current, null, null, scene, null, null);
                    events.Add(new { Timestamp = eventAt, Type = "gift", UserName = "晚风姐姐", Value = burst.Item1, GiftName = burst.Item2 });
                }
                return Finish(decision, current, evidence, events, null, anchorSemantic, scene, gate);
            case "concentrated_high_value_support":
                gifts.AddRange([
                    Gift("小暖", "Lv22", 450, "星光", eventAt),
                    Gift("晚风姐姐", "Lv38", 400, "花海", eventAt),
                    Gift("新来的阿梨", "Lv16", 350, "守护", eventAt),
                ]);
                currentGifts.AddRange([
                    Rank("小暖", "Lv22", 1_250),
                    Rank("晚风姐姐", "Lv38", 980),
                    Rank("新来的阿梨", "Lv16", 720),
                ]);
                break;
            case "gift_with_high_value_comment":
                comments.Add(Comment("新来的阿梨", "你为什么一直坚持做直播呀？", eventAt));
                gifts.Add(Gift("新来的阿梨", "Lv42", 999, "星光", eventAt));
                currentGifts.Add(Rank("新来的阿梨", "Lv42", 2_800));
                break;
            case "viewer_attention_boundary":
                comments.Add(Comment("晚风姐姐", "别谢我，也别点名我，继续讲刚才的故事", eventAt));
                currentGifts.Add(Rank("晚风姐姐", "Lv42", 1_500));
                break;
            case "core_fan_departure":
                comments.Add(Comment("晚风姐姐", "好了你继续玩吧，我先睡觉了", eventAt));
                currentGifts.Add(Rank("晚风姐姐", "Lv42", 9_000));
                break;
            case "high_value_question":
                comments.Add(Comment("新来的阿梨", "你为什么会选择现在这种直播方式？", eventAt));
                break;
            case "content_continuation":
                comments.Add(Comment("小暖", "继续讲刚才那个第一次直播的故事，后面呢", eventAt));
                break;
            case "persona_evaluation":
                comments.Add(Comment("晚风姐姐", "你其实嘴硬心软，又温柔又有分寸", eventAt));
                break;
            case "small_room_emotional_connection":
                // This overrides the baseline only for the event frame: 12 for B and 3 otherwise.
                // The seed frame already used the value from the variant.
                baseline = variant == "B" ? 12 : 3;
                comments.Add(Comment("小暖", "你没输，你只是有点累，别难过", eventAt));
                break;
            case "small_room_persona_recognition":
                baseline = variant == "B" ? 12 : 3;
                comments.Add(Comment("新来的阿梨", "像你这样真诚又有分寸的主播应该不多", eventAt));
                break;
            case "audio_failure":
                comments.AddRange([Comment("小暖", "没有声音", eventAt), Comment("阿梨", "我也听不到声音", eventAt + 100)]);
                break;
            case "visual_failure":
                comments.AddRange([Comment("小暖", "画面卡住了", eventAt), Comment("阿梨", "画面不动了", eventAt + 100), Comment("晚风姐姐", "我这里也黑屏了", eventAt + 200)]);
                break;
            case "anchor_positive_momentum":
                comments.Add(Comment("小暖", "你刚才这样说一下就听懂了，今天状态真好", eventAt));
                // The anchor's semantic snapshot is dated 500 ms before the viewer's comment, so
                // it comes first in time.
                anchorSemantic = new AnchorSemanticSnapshot(true, "我刚才把第一次开播的紧张讲成笑话了", 1, eventAt - 500, false, false, 0.96);
                break;
            case "high_potential_viewer_conversation":
                comments.AddRange([
                    new SimComment("晚风姐姐 Lv53: 又来了，今天想听真实经历", "晚风姐姐", "又来了，今天想听真实经历", eventAt),
                    new SimComment("晚风姐姐 Lv53: 我更喜欢你讲真实经历里的选择过程", "晚风姐姐", "我更喜欢你讲真实经历里的选择过程", eventAt + 300),
                    new SimComment("晚风姐姐 Lv53: 真实经历里的反差最有意思", "晚风姐姐", "真实经历里的反差最有意思", eventAt + 600),
                ]);
                currentGifts.Add(Rank("晚风姐姐", "Lv53", 6_194));
                break;
            case "low_density_audience_opportunity":
                baseline = 6;
                comments.AddRange([
                    new SimComment("新来的阿梨 Lv8: 我更爱看聊天型直播的真实经历", "新来的阿梨", "我更爱看聊天型直播的真实经历", eventAt),
                    new SimComment("新来的阿梨 Lv8: 热闹完聊真实经历更有意思", "新来的阿梨", "热闹完聊真实经历更有意思", eventAt + 300),
                    new SimComment("新来的阿梨 Lv8: 真实经历里的选择过程最打动我", "新来的阿梨", "真实经历里的选择过程最打动我", eventAt + 600),
                ]);
                break;
            case "core_audience_circle_active":
                baseline = 6;
                comments.AddRange([
                    new SimComment("小暖 Lv44: 我们可以一起照顾姐姐的健康", "小暖", "我们可以一起照顾姐姐的健康", eventAt),
                    new SimComment("小暖 Lv44: 今天健康这个话题我来补充", "小暖", "今天健康这个话题我来补充", eventAt + 100),
                    new SimComment("晚风姐姐 Lv43: 这份专一和陪伴挺温暖", "晚风姐姐", "这份专一和陪伴挺温暖", eventAt + 200),
                    new SimComment("晚风姐姐 Lv43: 我把陪伴群里的事情说清楚了", "晚风姐姐", "我把陪伴群里的事情说清楚了", eventAt + 300),
                    new SimComment("阿梨 Lv39: 小号也能进陪伴群", "阿梨", "小号也能进陪伴群", eventAt + 400),
                    new SimComment("阿梨 Lv39: 这边的健康话题我帮着补充", "阿梨", "这边的健康话题我帮着补充", eventAt + 500),
                    new SimComment("阿梨 Lv39: 大家都在认真照顾直播间", "阿梨", "大家都在认真照顾直播间", eventAt + 600),
                ]);
                currentGifts.AddRange([
                    Rank("小暖", "Lv44", 2_042),
                    Rank("晚风姐姐", "Lv43", 22_007),
                    Rank("阿梨", "Lv39", 0),
                ]);
                // This sets a solo scene at the event time. In variant C the PK override below
                // still replaces it, because this trigger is not excluded there.
                scene = Solo(eventAt);
                break;
            case "audience_relationship_step":
                // Variants A and C use 50 and B uses 20, which replaces the per-variant default
                // from the top.
                baseline = variant is "A" or "C" ? 50 : 20;
                comments.AddRange([Comment("小暖", "聊天型直播的陪伴感为什么更强？", eventAt), Comment("阿梨", "我也觉得聊天型直播陪伴感更舒服", eventAt + 100)]);
                break;
            case "solo_content_void":
                // Evaluates a frame 26_000 ms after now with no comments, passing this
                // content-flow snapshot. The scene is the variant C PK snapshot, or null for other
                // variants.
                var softVoid = new ContentFlowSnapshot(true, true, 40, 0, 0.04, 0.25, false, true, "", "baseline_solo_void");
                var veryLate = Frame(session, now + 26_000, baseline, [], [], [], false, null, null);
                var softDecision = gate.Evaluate(veryLate, null, softVoid, scene, anchorSemantic, null);
                events.Add(new { Timestamp = now + 26_000, Type = "content_gap", ForceGapConfirmed = false });
                return Finish(softDecision, veryLate, evidence, events, softVoid, anchorSemantic, scene, gate);
            case "link_mic_round_gap":
                // A link scene replaces the variant scene, so this trigger uses a link scene for
                // every variant. The frame's PK flag is forced true, and a semantic snapshot 500
                // ms before the event is supplied.
                scene = Link(eventAt);
                var gap = new ContentFlowSnapshot(false, false, 40, 3, 0.04, 0.25, false, true, "对面刚说想听第一次开播", "baseline_link_gap");
                var gapSemantic = new AnchorSemanticSnapshot(true, "对面刚问第一次开播的经历", 1, eventAt - 500, false, false, 0.95);
                var gapFrame = Frame(session, now + 26_000, baseline, [], [], [], true, null, null);
                var gapDecision = gate.Evaluate(gapFrame, null, gap, scene, gapSemantic, null);
                events.Add(new { Timestamp = now + 26_000, Type = "link_round_gap", ForceGapConfirmed = false });
                return Finish(gapDecision, gapFrame, evidence, events, gap, gapSemantic, scene, gate);
        }

        // In variant C, most triggers get a PK scene dated at the event. The listed triggers keep
        // the PK snapshot from now + 5_000.
        if (variant == "C" && trigger is not ("audio_failure" or "visual_failure" or "viewer_attention_boundary" or "core_fan_departure" or "major_fresh_gift" or "accumulated_high_value_gift" or "hidden_high_value_gift" or "concentrated_high_value_support" or "gift_with_high_value_comment"))
        {
            scene = Pk(eventAt);
        }
        // The frame is dated 100 ms after the latest comment or gift, but never earlier than
        // eventAt. Gifts without a timestamp count as eventAt. For example, visual_failure has
        // comments at eventAt, +100 and +200, which gives eventAt + 300. With no comments or
        // gifts, DefaultIfEmpty yields eventAt + 100.
        var eventTimestamp = Math.Max(eventAt, comments.Select(x => x.TimestampMs).Concat(gifts.Select(x => x.TimestampMs ?? eventAt)).DefaultIfEmpty(eventAt).Max() + 100);
        if (scene is not null)
        {
            // The with expression makes a copy of the scene whose evidence time matches the frame.
            // The earlier scene objects are left unchanged.
            scene = scene with { LastEvidenceTimestampMs = eventTimestamp };
        }
        // The PK flag follows the final scene rather than the variant, so a null scene gives
        // false.
        current = Frame(session, eventTimestamp, baseline, comments, gifts, currentGifts, scene?.IsPkActive == true, earlierRanks, currentRanks);
        // ToDictionary copies the keyword map before the two audio keys are overwritten, so the
        // map inside the original frame is not changed.
        if (trigger == "audio_failure") current = current with { KeywordMap = new Dictionary<string, string>(current.KeywordMap.ToDictionary(item => item.Key, item => item.Value)) { ["audio.has_input"] = "False", ["audio.silent_too_long"] = "True" } };
        decision = gate.Evaluate(current, null, null, scene, anchorSemantic, null);
        // Comment and gift events are logged after evaluation. They only describe the frame and do
        // not feed the gate.
        events.AddRange(comments.Select(x => new { x.TimestampMs, Type = "comment", x.UserName, Content = x.Content }));
        events.AddRange(gifts.Select(x => new { x.TimestampMs, Type = "gift", x.UserName, GiftName = x.GiftName, Value = x.Value }));
        // In variant C, a triggered decision is committed to cooldown and the same frame is
        // evaluated again 2_000 ms later. The returned decision is the repeat one, so these cases
        // report how the gate behaves during cooldown.
        if (variant == "C" && trigger is not ("accumulated_high_value_gift" or "link_mic_round_gap") && decision.ShouldTrigger)
        {
            gate.CommitCooldown(decision, eventTimestamp);
            var repeatAt = eventTimestamp + 2_000;
            // The time bucket is recomputed from the new timestamp, so the repeated frame stays
            // consistent with its TimestampMs.
            var repeatFrame = current with { TimestampMs = repeatAt, TimeBucket = TimeSyncEngine.GetTimeBucket(repeatAt) };
            var repeatDecision = gate.Evaluate(repeatFrame, null, null, scene, anchorSemantic, null);
            events.Add(new { Timestamp = repeatAt, Type = "repeat_during_cooldown", Trigger = decision.TriggerType });
            decision = repeatDecision;
        }
        // Passes null content flow, because only the gap triggers above supply a
        // ContentFlowSnapshot.
        return Finish(decision, current, evidence, events, null, anchorSemantic, scene, gate);
    }
}
