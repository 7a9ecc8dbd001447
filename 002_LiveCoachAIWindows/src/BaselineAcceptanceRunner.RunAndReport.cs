/*
 * Runs scripted viewer scenarios through a HighValueSceneGate, turns each outcome into a baseline
 * case record, can pass that record through the AI analyzer, and writes JSONL and Markdown
 * reports. ProbeRelationshipLevel feeds timed frames to one gate and packs the last decision,
 * frame, evidence and audience cards through Finish. CreateRecord copies that result into a
 * BaselineCase. RunAiAsync then fills in the AI fields. WriteJsonl and WriteReports serialize the
 * finished records. RunAiAsync temporarily sets the process-wide LIVECOACH_ACCEPTANCE_FAULT
 * variable for each case and restores the earlier value afterwards.
 */
using System.Text;
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal static partial class BaselineAcceptanceRunner
{
    /// <summary>
    /// Plays a fixed escalation for one simulated viewer and returns early at the stage named by
    /// requested ("R1" to "R4"). Any other value runs through host confirmation. All timestamps are
    /// offsets from now, so two runs with the same now produce the same timeline.
    /// </summary>
    private static ProbeResult ProbeRelationshipLevel(
        string requested,
        long now,
        string session,
        bool highLoadAllOnly = false,
        bool finalHighLoad = false)
    {
        // The gate fills this list through the evidence.Add callback given to it below, and Finish
        // returns the same list, so it holds every record the gate reported during the run.
        var evidence = new List<AudienceRelationshipEvidenceRecord>();
        var options = new AudienceRelationshipOptions(
            8, 30, 3,
            8, 0, 0,
            0, 0, 0,
            0, 0, 90_000,
            0, 0,
            90_000, 20_000, 5);
        // The baseline frame sits 1,680,000 ms (28 minutes) before now, so the gate has seen the
        // room active well before the first scripted comment at now + 1000.
        var activeSince = now - 1_680_000;
        // The high-load case uses 50 viewers and the normal path uses 5. CreateRecord later
        // classifies the room from this count with Load.
        int viewers = highLoadAllOnly ? 50 : 5;

        var gate = new HighValueSceneGate(options, evidence.Add);
        var timeline = new List<object>();
        // Captures session so each scripted step varies only time, viewer count, comments, gifts
        // and the new-gift flag.
        SignalFrame Frame(
            long timestampMs,
            int viewerCount,
            IReadOnlyList<SimComment> comments,
            IReadOnlyList<AiCommercialRankInput>? gifts,
            bool newGift) =>
            CreateFrame(session, timestampMs, viewerCount, comments, gifts, newGift);

        // The host speaks the published line at the given time, as the dry microphone would
        // confirm it, so the gate can credit the viewer's next positive response to an executed
        // reminder. A decision that did not trigger, or whose evidence went stale, publishes nothing.
        void ConfirmFresh(HighValueSceneGateDecision published, long spokenAt, string spokenLine)
        {
            // Every call below passes a spokenAt 500 ms after its frame, so freshness is judged at
            // that later moment. A decision without a relationship action sends an empty task id.
            if (!published.ShouldTrigger || !HighValueSceneGate.IsEvidenceFreshForPublish(published, spokenAt)) return;
            gate.MarkGenerated(published, spokenAt);
            gate.CommitCooldown(published, spokenAt);
            gate.ObserveReminderExecution(new ReminderExecutionSignal(
                published.RelationshipAction?.TaskId ?? "", published.TargetName, spokenLine, spokenLine, spokenAt, 1));
        }

        // The baseline frame has no comments or gifts, and the decision it produces is discarded.
        // It only seeds the gate's internal state before the scripted steps.
        SignalFrame frame = Frame(activeSince, viewers, Array.Empty<SimComment>(), Array.Empty<AiCommercialRankInput>(), false);
        gate.Evaluate(frame, null, null, null, null, null); // 首次活跃基线
        // Placeholder only: both paths reassign decision before any Finish call, so "not_run"
        // never reaches a result.
        HighValueSceneGateDecision decision = new(
            false, "none", "not_run", 0, "", "", "", 0, 0, false, null, "", 0, null, null, null, null, null, 0, null);

        // All-room case: two different viewers raise the same topic 100 ms apart at 50 viewers. It
        // returns after one evaluation, without host confirmation, and passes Solo at the frame
        // time as the scene.
        if (highLoadAllOnly)
        {
            var conversationAt = now + 1000;
            frame = Frame(conversationAt, viewers, new[] {
                Comment("小暖", "聊天型直播的陪伴感为什么更强？", conversationAt),
                Comment("阿梨", "我也觉得聊天型直播陪伴感更舒服", conversationAt + 100)
            }, Array.Empty<AiCommercialRankInput>(), false);
            decision = gate.Evaluate(frame, null, null, Solo(conversationAt), null, null);
            timeline.Add(new { timestamp_ms = conversationAt, frame.CommentList, action = decision.TriggerType, decision.ShouldTrigger, role = "全场话题" });
            return Finish(decision, frame, evidence, timeline, null, null, Solo(frame.TimestampMs), gate);
        }

        // Stages are spaced 21 s apart (+1000, +22000, +43000, +64000, +85000, +106000). Each
        // stage evaluates one comment from the same viewer and confirms the result before the next
        // stage. This lets positive responses follow executed reminders.
        var first = now + 1000;
        frame = Frame(first, viewers, new[] { Comment("小暖", "你为什么喜欢聊天型直播？", first) }, Array.Empty<AiCommercialRankInput>(), false);
        decision = gate.Evaluate(frame, null, null, null, null, null);
        // observedLevel is read after Evaluate from the gate's card for that display name. It is
        // null when the gate holds no card for the name.
        timeline.Add(new { timestamp_ms = first, action = "viewer_expression", display_name = "小暖", comment = "你为什么喜欢聊天型直播？", result = decision.TriggerType, observedLevel = gate.AudienceCards.FirstOrDefault(x => x.DisplayName == "小暖")?.RelationshipLevel.ToString() });
        // The reminder is marked spoken at first + 500 (now + 1500), before the next comment at
        // now + 22000 arrives.
        ConfirmFresh(decision, first + 500, "可能就是喜欢这种能认真聊两句的感觉");
        if (requested == "R1")
        {
            return Finish(decision, frame, evidence, timeline, null, null, null, gate);
        }

        var second = now + 22_000;
        frame = Frame(second, viewers, new[] { Comment("小暖", "对，我也觉得认真聊天更有陪伴感", second) }, Array.Empty<AiCommercialRankInput>(), false);
        decision = gate.Evaluate(frame, null, null, null, null, null);
        timeline.Add(new { timestamp_ms = second, action = "viewer_positive_response", display_name = "小暖", comment = "对，我也觉得认真聊天更有陪伴感", result = decision.TriggerType });
        ConfirmFresh(decision, second + 500, "这种陪伴感确实挺难得的，你最喜欢哪一点？");
        if (requested == "R2")
        {
            return Finish(decision, frame, evidence, timeline, null, null, null, gate);
        }

        var third = now + 43_000;
        frame = Frame(third, viewers, new[] { Comment("小暖", "我还想继续听这种真实聊天，刚才的回应很对味", third) }, Array.Empty<AiCommercialRankInput>(), false);
        decision = gate.Evaluate(frame, null, null, null, null, null);
        timeline.Add(new { timestamp_ms = third, action = "viewer_repeated_positive_response", display_name = "小暖", comment = "我还想继续听这种真实聊天，刚才的回应很对味", result = decision.TriggerType, note = "R3使用两次主播执行后的正向回应，不靠评论数量或强迫关注" });
        ConfirmFresh(decision, third + 500, "那我们就把这种真实感慢慢聊深一点");
        if (requested == "R3")
        {
            return Finish(decision, frame, evidence, timeline, null, null, null, gate);
        }

        // This stage pairs a comment with a gift in the same frame. R4 returns only after this
        // frame and the two contribution frames that follow, six evaluated comments in all.
        var supportAt = now + 64_000;
        frame = Frame(supportAt, viewers, new[] { Comment("小暖", "我可以把刚才的话题背景补充完整", supportAt) }, new[] { Gift("小暖", "Lv10", 50, "小心意", supportAt) }, false);
        decision = gate.Evaluate(frame, null, null, null, null, null);
        timeline.Add(new { timestamp_ms = supportAt, action = "viewer_content_and_support", display_name = "小暖", comment = "我可以把刚才的话题背景补充完整", gift = "小心意", result = decision.TriggerType });
        ConfirmFresh(decision, supportAt + 500, "你补的这个背景正好能让大家都听懂");
        var firstSignal = now + 85_000;
        frame = Frame(firstSignal, viewers, new[] { Comment("小暖", "那我再补一个真实选择的角度", firstSignal) }, Array.Empty<AiCommercialRankInput>(), false);
        decision = gate.Evaluate(frame, null, null, null, null, null);
        timeline.Add(new { timestamp_ms = firstSignal, action = "viewer_functional_contribution", display_name = "小暖", comment = "那我再补一个真实选择的角度", result = decision.TriggerType });
        ConfirmFresh(decision, firstSignal + 500, "这个角度很好，我们顺着它一起聊");
        var secondSignal = now + 106_000;
        frame = Frame(secondSignal, viewers, new[] { Comment("小暖", "我把这个选择拆成两步，大家会更容易接着聊", secondSignal) }, Array.Empty<AiCommercialRankInput>(), false);
        decision = gate.Evaluate(frame, null, null, null, null, null);
        timeline.Add(new { timestamp_ms = secondSignal, action = "viewer_post_support_positive_response", display_name = "小暖", comment = "我把这个选择拆成两步，大家会更容易接着聊", result = decision.TriggerType, note = "R4要求至少5次直接有效表达，并在同场礼物或观众互答后出现新的正向回应" });
        ConfirmFresh(decision, secondSignal + 500, "这两步正好能让新进来的也跟上");
        if (requested == "R4")
        {
            return Finish(decision, frame, evidence, timeline, null, null, null, gate);
        }

        // Beyond R4, the relationship is set directly on the gate rather than inferred. The
        // comment one second later is then evaluated so the returned decision reflects the
        // confirmed level.
        var confirmAt = now + 107_000;
        gate.ConfirmAudienceRelationship("小暖", AudienceHostRelationship.OldFollower, confirmAt);
        timeline.Add(new { timestamp_ms = confirmAt, action = "host_relationship_confirmation", display_name = "小暖", level = "OldFollower", note = "R5必须有主播确认或可靠长期证据" });
        var confirmedAt = now + 108_000;
        frame = Frame(confirmedAt, viewers, new[] { Comment("小暖", "我补一个具体做法：看到新弹幕先叫名字，再接原话", confirmedAt) }, Array.Empty<AiCommercialRankInput>(), false);
        decision = gate.Evaluate(frame, null, null, null, null, null);
        timeline.Add(new { timestamp_ms = confirmedAt, action = "r5_post_confirmation_evidence", display_name = "小暖", comment = "我补一个具体做法：看到新弹幕先叫名字，再接原话", result = decision.TriggerType, level = decision.RelationshipAction?.AiRelationshipLevel });
        // Only the frame is replaced, with the same time and comment at 50 viewers. Evaluate is
        // not called again, so the returned decision is the one made at 5 viewers.
        if (finalHighLoad)
        {
            frame = Frame(confirmedAt, 50, new[] { Comment("小暖", "我补一个具体做法：看到新弹幕先叫名字，再接原话", confirmedAt) }, Array.Empty<AiCommercialRankInput>(), false);
            timeline.Add(new { timestamp_ms = confirmedAt, action = "renderer_high_load_contract", note = "保留门控已确认的R5动作，只把当前房间负荷提升为50人，用于专项检查成功链路文案；不声称高负荷门控重新触发" });
        }
        return Finish(decision, frame, evidence, timeline, null, null, null, gate);
    }

    /// <summary>
    /// Copies the gate's audience cards into an array when the result is built, alongside the
    /// evidence list and timeline gathered during the probe.
    /// </summary>
    private static ProbeResult Finish(HighValueSceneGateDecision d, SignalFrame frame, List<AudienceRelationshipEvidenceRecord> evidence, List<object> timeline, ContentFlowSnapshot? flow, AnchorSemanticSnapshot? semantic, RealtimeSceneSnapshot? scene, HighValueSceneGate gate)
        => new(d, frame, evidence, timeline, flow, semantic, scene, gate.AudienceCards.ToArray());

    /// <summary>
    /// Maps a probe result onto a BaselineCase. AI-related fields stay unset for RunAiAsync,
    /// RunError starts empty and OverlayFullyDisplayed starts null.
    /// </summary>
    private static BaselineCase CreateRecord(string id, string trigger, string variant, string expected, ProbeResult p)
    {
        var decision = p.Decision;
        var relationshipAction = decision.RelationshipAction;
        var record = new BaselineCase { CaseId = id, SceneName = trigger + " / " + variant, TriggerType = trigger, Variant = variant };
        // A missing scene or semantic snapshot counts as no PK, no link-mic and no recent anchor
        // speech, through the == true comparisons.
        record.RoomBackground = new { classification = Load(p.Frame.ViewerCount, p.Frame.CommentList.Count), viewerCount = p.Frame.ViewerCount, commentCount = p.Frame.CommentList.Count, pkActive = p.Scene?.IsPkActive == true, linkMicActive = p.Scene?.IsLinkMicActive == true, recentAnchorSpeech = p.Semantic?.IsAnchorRecentlySpeaking == true };
        record.SimulatedTimeline = p.Timeline;
        record.RawEvents = new { viewer_count = p.Frame.ViewerCount, comments = p.Frame.CommentList, gift_count = p.Frame.GiftCount, keywordMap = p.Frame.KeywordMap };
        record.AudiencePositioning = new {
            observations = p.Cards,
            evidence = p.Evidence,
            level = relationshipAction?.AiRelationshipLevel ?? "", conversationMode = relationshipAction?.ConversationMode ?? ""
        };
        record.ExpectedResult = expected;
        record.ActualShouldTrigger = decision.ShouldTrigger;
        record.ActualTriggerType = decision.TriggerType;
        record.ActualReason = decision.Reason;
        record.TriggerScore = decision.Score;
        record.Priority = Priority(decision);
        record.TargetAudience = decision.TargetName;
        record.CooldownKey = decision.CooldownKey;
        // When the gate does not trigger, its reason doubles as the suppression, merge or
        // preemption reason. Triggered cases record "none".
        record.SuppressionMergePreemptionReason = decision.ShouldTrigger ? "none" : decision.Reason;
        record.Frame = p.Frame; record.Decision = decision; record.Flow = p.Flow; record.Semantic = p.Semantic; record.Scene = p.Scene;
        // Visual state is resolved with a fixed "focus" mode, the main-visible display state and
        // false for the last flag. Only trigger type, priority and PK state vary between cases.
        record.CharacterVisualState = WarmLightSpiritPresentation.Resolve(decision.TriggerType, "focus", Priority(decision), p.Scene?.IsPkActive == true, ProgressiveReminderDisplayState.MainVisible, false).ToString();
        record.OverlayFullyDisplayed = null;
        record.RunError = "";
        return record;
    }

    /// <summary>
    /// Fills the AI half of a record. With currentValueGate it first applies the opportunity gate
    /// and may stop there without calling the analyzer. Otherwise it builds prompt payloads, runs
    /// FastCoachAnalyzer and maps its statuses into the record.
    /// </summary>
    private static async Task RunAiAsync(BaselineCase record, string output, bool currentValueGate = false)
    {
        record.CaseStartedAt = DateTimeOffset.Now.ToString("O");
        // Unset environment variables are recorded as empty strings.
        record.SourceSnapshotSha256 = Environment.GetEnvironmentVariable("LIVECOACH_SIXTH_SOURCE_SNAPSHOT_SHA256") ?? "";
        record.BuildCompletedAt = Environment.GetEnvironmentVariable("LIVECOACH_SIXTH_BUILD_COMPLETED_AT") ?? "";
        record.RunnerProcessPath = Environment.ProcessPath ?? "";
        record.ExecutingAssemblyPath = typeof(BaselineAcceptanceRunner).Assembly.Location;
        // FileSha256 returns an empty string for a blank or missing path, so an absent process
        // path yields an empty hash.
        record.RunnerProcessSha256 = FileSha256(record.RunnerProcessPath);
        record.ExecutingAssemblySha256 = FileSha256(record.ExecutingAssemblyPath);
        // Each case gets its own directory, output/_isolated_ai/CaseId. The analyzer writes there,
        // and fast_advice.jsonl is read back from it afterwards.
        var caseRoot = Path.Combine(output, "_isolated_ai", record.CaseId);
        Directory.CreateDirectory(caseRoot);
        var decision = record.Decision;
        // The value gate can only remove a trigger, never add one, because ShouldTrigger is
        // combined with AND. Example: gate triggers and opportunity returns ShouldIntervene false
        // with reason X, so the reason becomes "incremental_value_suppressed:X". If the gate had
        // not triggered, its original reason is kept.
        if (currentValueGate)
        {
            var opportunity = new ReminderOpportunityValueGate().Evaluate(record.Decision, record.Frame, record.Flow, record.Scene, record.Semantic, Array.Empty<RecentReminderReference>());
            record.OpportunityAssessment = opportunity;
            decision = record.Decision with { ShouldTrigger = record.Decision.ShouldTrigger && opportunity.ShouldIntervene, Reason = record.Decision.ShouldTrigger && !opportunity.ShouldIntervene ? "incremental_value_suppressed:" + opportunity.Reason : record.Decision.Reason, OpportunityAssessment = opportunity };
            record.ActualShouldTrigger = decision.ShouldTrigger;
            record.ActualReason = decision.Reason;
            record.SuppressionMergePreemptionReason = decision.ShouldTrigger ? "none" : decision.Reason;
            // A suppressed case returns before the analyzer and before the fault variable is
            // touched, so no model call is recorded and the status is "suppressed".
            if (!decision.ShouldTrigger)
            {
                record.ModelCalled = false;
                record.AiStatus = record.OverallStatus = "suppressed";
                record.MainStatus = record.AuxiliaryStatus = "not_requested";
                record.MainError = record.AuxiliaryError = record.ParsedMainReminder = record.FinalDisplayText = "";
                record.AiStructuredInput = new { selection_stage = "current_incremental_value_gate", opportunity };
                return;
            }
        }
        // InactiveScene is passed as the third argument regardless of the record's own scene. The
        // recorded budget object is descriptive and is not passed to the analyzer here.
        var card = ReminderDecisionBuilder.Build(decision, record.Frame, InactiveScene(), null, record.Scene, record.Semantic, record.Flow);
        var input = card.ToMainPromptPayload();
        var assistInput = card.ToAuxiliaryPromptPayload();
        record.AiStructuredInput = new { main = input, assist = assistInput, budget = new { mainMaxInputTokens = 48, mainTimeoutSeconds = .62, assistMaxInputTokens = 112, assistTimeoutSeconds = .20, reasoningEffort = "disabled" } };
        // Question fields are filled only when the main payload is a string-keyed dictionary.
        // Missing keys or null values become empty strings, and any other payload type leaves the
        // fields unchanged.
        if (input is Dictionary<string, object?> inputDictionary)
        {
            record.QuestionMode = inputDictionary.TryGetValue("question_mode", out var m) ? m?.ToString() ?? "" : "";
            record.QuestionText = inputDictionary.TryGetValue("question_text", out var qt) ? qt?.ToString() ?? "" : "";
            record.AvailableFacts = inputDictionary.TryGetValue("available_facts", out var facts) ? facts?.ToString() ?? "" : "";
        }
        // mainAt stays 0 unless the analyzer invokes the callback. It is only a fallback for
        // MainReminderArrivalMs when the result carries no arrival time.
        long mainAt = 0;
        // Saved so the finally block can restore the process-wide variable even when the analyzer
        // throws. Any exception marks the case failed and stores its text in RunError.
        var previousFault = Environment.GetEnvironmentVariable("LIVECOACH_ACCEPTANCE_FAULT");
        try
        {
            // A blank FaultMode leaves whatever value the variable already had in place.
            if (!string.IsNullOrWhiteSpace(record.FaultMode)) Environment.SetEnvironmentVariable("LIVECOACH_ACCEPTANCE_FAULT", record.FaultMode);
            var analyzer = new FastCoachAnalyzer(caseRoot);
            var result = await analyzer.AnalyzeLatestAsync(record.Frame, decision, null, record.Scene, record.Semantic, record.Flow, null, null, null, null, _ =>
            {
                mainAt = TimeSyncEngine.GetAdjustedTimestampMs("advice");
                return Task.CompletedTask;
            });
            record.Model = result.Model; record.ParsedMainReminder = result.TeleprompterLine;
            record.LiveRoomDiagnosis = result.LiveRoomDiagnosis; record.WhyItMatters = result.WhyItMatters; record.NextMove = result.NextMove;
            record.ParsedDirections = result.Directions;
            record.PromptTokens = result.PromptTokens; record.CompletionTokens = result.CompletionTokens; record.TotalTokens = result.TotalTokens;
            record.AiElapsedMs = result.LatencyMs;
            // Example: no MainArrivalMs, callback stamped 1200 ms after the frame time, so 1200 is
            // recorded. A negative difference is clamped to 0, and a callback that never ran gives
            // 0.
            record.MainReminderArrivalMs = result.MainArrivalMs ?? (mainAt > 0 ? Math.Max(0, mainAt - record.Frame.TimestampMs) : 0);
            // Direction arrival is recorded only when the auxiliary stage succeeded, falling back
            // to total latency. Any other auxiliary status records 0.
            record.DirectionArrivalMs = string.Equals(result.AuxiliaryStatus, "success", StringComparison.OrdinalIgnoreCase) ? result.DirectionArrivalMs ?? result.LatencyMs : 0;
            record.RunError = result.Error;
            record.MainStatus = result.MainStatus; record.MainError = result.MainError; record.MainElapsedMs = result.MainElapsedMs;
            record.AuxiliaryStatus = result.AuxiliaryStatus; record.AuxiliaryError = result.AuxiliaryError; record.AuxiliaryElapsedMs = result.AuxiliaryElapsedMs;
            // With the value gate, the overall result status maps to success, partial_success or
            // failed. Without it, a fallback main status gives partial_success and a blank main
            // status passes result.Status through. Main success with auxiliary success or
            // not_requested gives success, and main success with any other auxiliary status, for
            // example a timeout, gives partial_success. Everything else is failed.
            record.OverallStatus = currentValueGate
                ? (result.Status.Equals("Success", StringComparison.OrdinalIgnoreCase) ? "success" : result.Status.Equals("PartialSuccess", StringComparison.OrdinalIgnoreCase) ? "partial_success" : "failed")
                : string.Equals(result.MainStatus, "safe_fallback", StringComparison.OrdinalIgnoreCase) || string.Equals(result.MainStatus, "local_safe_fallback", StringComparison.OrdinalIgnoreCase) ? "partial_success" : string.IsNullOrWhiteSpace(result.MainStatus) ? result.Status : string.Equals(result.MainStatus, "success", StringComparison.OrdinalIgnoreCase) && (string.Equals(result.AuxiliaryStatus, "success", StringComparison.OrdinalIgnoreCase) || string.Equals(result.AuxiliaryStatus, "not_requested", StringComparison.OrdinalIgnoreCase)) ? "success" : string.Equals(result.MainStatus, "success", StringComparison.OrdinalIgnoreCase) ? "partial_success" : "failed";
            record.AiStatus = record.OverallStatus;
            // ModelCalled is inferred, not reported by the analyzer. With the value gate, the
            // opportunity must allow intervention, the trigger must not be an audio or visual
            // failure, and main must not have fallen back. Without it, fault-injection runs and
            // audio or visual failures count as no call.
            record.ModelCalled = currentValueGate
                ? (record.OpportunityAssessment?.ShouldIntervene == true && record.TriggerType is not "audio_failure" and not "visual_failure"
                    && !string.Equals(result.MainStatus, "local_safe_fallback", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(result.MainStatus, "safe_fallback", StringComparison.OrdinalIgnoreCase))
                : record.RunKind != "fault_injection" && record.TriggerType is not "audio_failure" and not "visual_failure";
            // A RunKind set before this call, such as fault_injection, is kept. Only a blank one
            // is derived from ModelCalled.
            if (string.IsNullOrWhiteSpace(record.RunKind)) record.RunKind = record.ModelCalled ? "real_lite" : "local_technical_fallback";
            record.RejectionReason = result.MainError;
            record.FinalDisplayText = result.TeleprompterLine;
            record.ReminderTotalAgeMs = result.ReminderTotalAgeMs ?? result.LatencyMs;
            record.StaleResultDiscarded = result.StaleResultDiscarded;
            record.OverlayFullyDisplayed = null;
            var fastAdvicePath = Path.Combine(caseRoot, "fast_advice.jsonl");
            if (File.Exists(fastAdvicePath))
            {
                // Only the last line of the analyzer log is read. A line without raw_response
                // leaves an empty raw output, and an empty file makes Last throw, which the catch
                // turns into a failed case.
                using var line = JsonDocument.Parse(File.ReadLines(fastAdvicePath).Last());
                record.AiRawOutput = line.RootElement.TryGetProperty("raw_response", out var raw) ? raw.GetString() ?? "" : "";
            }
        }
        catch (Exception ex) { record.OverallStatus = record.AiStatus = "failed"; record.RunError = ex.ToString(); record.ModelCalled = record.RunKind != "fault_injection" && record.TriggerType is not "audio_failure" and not "visual_failure"; }
        finally { Environment.SetEnvironmentVariable("LIVECOACH_ACCEPTANCE_FAULT", previousFault); }
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the file contents, or an empty string when the path is
    /// blank or the file does not exist.
    /// </summary>
    private static string FileSha256(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";
        using var stream = File.OpenRead(path); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Writes every record to a .tmp file and then moves it over the target. Each serialized line
    /// is parsed back first, so invalid JSON throws before the move and the existing target is left
    /// untouched. The writer is closed before File.Move because the temp file must not still be
    /// open.
    /// </summary>
    private static async Task WriteJsonl(string path, IReadOnlyList<BaselineCase> records)
    {
        var temp = path + ".tmp";
        using var writer = new StreamWriter(temp, false, new UTF8Encoding(false));
        foreach (var record in records)
        {
            var json = JsonSerializer.Serialize(record.Export(), JsonOptions);
            using var validated = JsonDocument.Parse(json);
            await writer.WriteLineAsync(json);
        }
        writer.Close();
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Writes two UTF-8 Markdown files without a BOM: a full report grouped by trigger type, and a
    /// list of cases that did not match expectations or did not fully succeed.
    /// </summary>
    private static async Task WriteReports(string output, IReadOnlyList<BaselineCase> records, DateTimeOffset started)
    {
        var sb = new StringBuilder("# 高价值场景 AI 建议基线验收报告\n\n");
        // A real Lite call requires both ModelCalled and a RunKind starting with "real_lite".
        // Fallback and fault-injection counts match RunKind exactly.
        sb.AppendLine($"- 运行开始：{started:O}").AppendLine($"- 运行完成：{DateTimeOffset.Now:O}").AppendLine($"- 案例总数：{records.Count}")
            .AppendLine($"- 真实 Lite 调用数：{records.Count(x => x.ModelCalled && x.RunKind.StartsWith("real_lite", StringComparison.Ordinal))}")
            .AppendLine($"- 本地技术安全降级数：{records.Count(x => x.RunKind == "local_technical_fallback")}")
            .AppendLine($"- 故障注入数：{records.Count(x => x.RunKind == "fault_injection")}")
            .AppendLine("- 说明：本报告只陈述输入、模型原始输出和程序行为，不对建议质量评分或宣布验收通过。\n");
        // GroupBy keeps groups in the order each trigger type first appears in records, and keeps
        // cases in their original order within a group.
        foreach (var group in records.GroupBy(x => x.TriggerType))
        {
            sb.AppendLine($"## {group.Key}\n");
            foreach (var record in group)
            {
                sb.Append($"### {record.CaseId}\n\n- 背景：`{JsonSerializer.Serialize(record.RoomBackground, JsonOptions)}`\n")
                    .Append($"- 预期：`{record.ExpectedResult}`\n- 实际：`{record.ActualShouldTrigger}/{record.ActualTriggerType}`，分数 `{record.TriggerScore}`，优先级 `{record.Priority}`\n- 目标：`{record.TargetAudience}`\n- 原因：{record.ActualReason}\n")
                    .Append($"- AI：`{record.AiStatus}` / `{record.Model}` / `{record.TotalTokens}` tokens / `{record.AiElapsedMs}` ms\n")
                    .Append($"- 分段状态：main=`{record.MainStatus}` / `{record.MainElapsedMs}` ms；auxiliary=`{record.AuxiliaryStatus}` / `{record.AuxiliaryElapsedMs}` ms；overall=`{record.OverallStatus}`\n")
                    .Append($"- AI 原始输出：\n\n```json\n{record.AiRawOutput}\n```\n")
                    .Append($"- 主提醒：{record.ParsedMainReminder}\n- 方向建议：`{JsonSerializer.Serialize(record.ParsedDirections, JsonOptions)}`\n")
                    .AppendLine($"- 错误：main={record.MainError}; auxiliary={record.AuxiliaryError}; run={record.RunError}\n");
            }
        }
        await File.WriteAllTextAsync(Path.Combine(output, "BASELINE_ACCEPTANCE_REPORT.md"), sb.ToString(), new UTF8Encoding(false));
        var rejected = new StringBuilder("# 未触发、抑制、抢占及失败案例\n\n> 不做质量评分，不删除失败结果。\n\n");
        // A case is listed when its outcome mismatches, RunError is set, or an AI status exists
        // and either AiStatus is not "Success" or OverallStatus is not "success". Suppressed cases
        // are therefore included. Cases with no AI status appear only on a mismatch or a run
        // error.
        foreach (var record in records.Where(x => !OutcomeMatches(x) || (!string.IsNullOrWhiteSpace(x.AiStatus) && !string.Equals(x.AiStatus, "Success", StringComparison.OrdinalIgnoreCase)) || !string.IsNullOrWhiteSpace(x.RunError) || (!string.IsNullOrWhiteSpace(x.AiStatus) && !string.Equals(x.OverallStatus, "success", StringComparison.OrdinalIgnoreCase))))
            rejected.AppendLine($"## {record.CaseId}\n\n- 预期：`{record.ExpectedResult}`\n- 实际：`{record.ActualShouldTrigger}/{record.ActualTriggerType}`\n- 门控原因：{record.ActualReason}\n- 抑制/合并/抢占：{record.SuppressionMergePreemptionReason}\n- AI 状态：`{record.AiStatus}` / overall=`{record.OverallStatus}`\n- main：`{record.MainStatus}` / {record.MainElapsedMs} ms / {record.MainError}\n- auxiliary：`{record.AuxiliaryStatus}` / {record.AuxiliaryElapsedMs} ms / {record.AuxiliaryError}\n- 运行错误：{record.RunError}\n");
        await File.WriteAllTextAsync(Path.Combine(output, "failure_and_suppression_cases.md"), rejected.ToString(), new UTF8Encoding(false));
    }
}
