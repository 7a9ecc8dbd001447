/*
 * Drives the form's collection lifecycle and how reminders are shown. Pause, resume and stop
 * switch the timers, the audio sources and the session's collecting flag together, and UpdateState
 * then sets button and status-pill state from the collecting, paused and reading flags. A manual
 * read runs the session capture and can go on to advice generation; the reading and generating
 * flags keep calls from overlapping. Gate decisions become alert text through a reason lookup and
 * a trigger-type lookup. Urgency ranks, per-trigger age limits and a speech-turn wait decide
 * whether fast advice is shown, preempted or dropped, and ApplySignalFrame pushes each frame into
 * the labels.
 */
using System.Runtime.InteropServices;

namespace LiveCoachAI.Windows;

internal sealed partial class MainForm
{
    private void TogglePause()
    {
        // Pausing only applies while collecting; otherwise the call returns and nothing changes.
        if (!collecting)
        {
            return;
        }

        paused = !paused;
        if (paused)
        {
            // Cancelling in-flight fast advice first keeps a response started before the pause
            // from appearing while paused.
            fastAdviceCancellation?.Cancel();
            // The self-check and runtime-health timers keep running while paused; only
            // StopCollecting stops them.
            collectionTimer.Stop();
            captureHealthTimer.Stop();
            captureSelectionRetryTimer.Stop();
            StopAudioSources();
            session.SetCollecting(false);
            statusText.Text = "数据采集和 AI 分析已暂停。";
            highValueAlertText = "关键提醒：已暂停";
            highValueAlert.Text = highValueAlertText;
            highValueAlert.ForeColor = Gold;
        }
        else
        {
            collectionTimer.Start();
            captureHealthTimer.Start();
            captureSelectionRetryTimer.Start();
            StartAudioSources();
            session.SetCollecting(true);
            // Resuming tries window auto-selection again and starts a read without awaiting it.
            // Paused is already false here, so RefreshChromeAsync runs unless a read is already in
            // progress.
            TryAutoSelectWindow();
            statusText.Text = "已恢复采集和建议生成。";
            highValueAlertText = "关键提醒：已恢复，等待关键节点";
            highValueAlert.Text = highValueAlertText;
            highValueAlert.ForeColor = Color.FromArgb(255, 202, 145);
            _ = RefreshChromeAsync(false);
        }

        // Both branches reach UpdateState, so the pause button label and the status pill follow
        // the new paused value.
        UpdateState();
    }

    private void StopCollecting()
    {
        // The evidence record is written before any teardown, so it captures the last frame's
        // timestamp and live status.
        reminderShadowEvidence.Write("collection_stopped", new { session.CurrentFrame.TimestampMs, session.CurrentFrame.LiveStatus });
        fastAdviceCancellation?.Cancel();
        collecting = false;
        // Paused is cleared too, so a later start begins running rather than inheriting an earlier
        // pause.
        paused = false;
        collectionTimer.Stop();
        captureHealthTimer.Stop();
        captureSelfCheckTimer.Stop();
        captureSelectionRetryTimer.Stop();
        runtimeHealthTimer.Stop();
        // Unlike pause, stopping also stops the capture engine and forgets the selected window. It
        // also resets the work-duration scheduler and clears the praise text, so a restart has to
        // select its target again.
        captureEngine.Stop();
        windowSelector.ClearSelection();
        selectedWindowContext = null;
        StopAudioSources();
        session.SetCollecting(false);
        workDurationEncouragementScheduler.Reset();
        momentumPraiseText = "";
        overlay.UpdateMomentumPraise("");
        statusText.Text = "采集已停止。";
        highValueAlertText = "关键提醒：已停止";
        highValueAlert.Text = highValueAlertText;
        highValueAlert.ForeColor = Muted;
        // Runtime health is written once here with false, after its timer has been stopped above.
        WriteRuntimeHealth(false);
        UpdateState();
    }

    private void StartAudioSources()
    {
        // The dry microphone starts only when enabled, while the loopback source always starts.
        // The log line records their roles: dry as the trusted anchor voice and loopback as mixed
        // room audio.
        if (dryMicrophoneEnabled)
        {
            dryMicrophoneCaptureService.Start();
        }

        audioCaptureService.Start();
        LiveSyncTestLog.Write(
            "AudioSourceRouting",
            $"dryEnabled={dryMicrophoneEnabled} dryStarted={dryMicrophoneCaptureService.IsStarted} dryDeviceId={dryMicrophoneCaptureService.DeviceId} dryDeviceName={LiveSyncTestLog.Clean(dryMicrophoneCaptureService.DeviceName)} loopbackEnabled=true dryRole=anchor_trusted loopbackRole=room_mixed");
    }

    private void StopAudioSources()
    {
        // Both sources are stopped unconditionally, so this works whichever of them was started.
        dryMicrophoneCaptureService.Stop();
        audioCaptureService.Stop();
    }

    private void ToggleOverlay()
    {
        // In shadow mode the overlay is never toggled; the alert label explains this and the
        // overlay button label is left unchanged.
        if (reminderShadowMode)
        {
            LiveSyncTestLog.Write("ReminderShadowMode", "overlay_toggle_suppressed=true reason=shadow_test");
            highValueAlertText = "影子测试中：悬浮窗推送已关闭";
            highValueAlert.Text = highValueAlertText;
            return;
        }

        if (overlay.Visible)
        {
            overlay.Hide();
        }
        else
        {
            overlay.ShowNearOwner(this);
        }
        // The label is read from overlay.Visible after the call rather than from the branch taken,
        // so it matches the overlay's actual state.
        overlayButton.Text = overlay.Visible ? "隐藏窗" : "显示窗";
    }

    private void UpdateState()
    {
        // Start is available only when idle, and pause and stop only while collecting. Reading is
        // blocked during a read and while paused, matching the early return in RefreshChromeAsync.
        startButton.Enabled = !collecting;
        pauseButton.Enabled = collecting;
        stopButton.Enabled = collecting;
        readButton.Enabled = !reading && !paused;
        pauseButton.Text = paused ? "恢复" : "暂停";
        // Paused takes precedence over collecting for the pill text and colours, so a paused
        // session shows the paused style even though collecting is still true.
        statusPill.Text = paused ? "分析已暂停" : collecting ? "采集中" : "待机";
        statusPill.BackColor = paused ? Color.FromArgb(56, 41, 20) : collecting ? Color.FromArgb(10, 72, 67) : Card2;
        statusPill.ForeColor = paused ? Gold : collecting ? Accent2 : Muted;
        PushCoachUiState();
    }

    private async Task RefreshChromeAsync(bool generateAfterRead)
    {
        // A second read while one is running, or any read while paused, returns immediately
        // without capturing or generating.
        if (reading || paused)
        {
            return;
        }

        // Reading is set and UpdateState called before the first await, which disables the read
        // button for the whole capture.
        reading = true;
        readButton.Text = "读取中";
        UpdateState();
        try
        {
            await session.CaptureAsync(default);
        }
        catch
        {
            // Any capture failure ends the call and skips advice generation; only a read that was
            // meant to generate advice logs the failure.
            if (generateAfterRead)
            {
                LiveSyncTestLog.Write("ManualReadError", "manual Chrome refresh failed; AI request was not triggered");
            }
            return;
        }
        finally
        {
            // The finally block runs on success, on failure and on the early return, so reading is
            // always cleared and the button text reverts.
            reading = false;
            readButton.Text = "读取";
            UpdateState();
        }

        // Generation runs after the finally block, so the read button is already re-enabled while
        // advice is being generated.
        if (generateAfterRead)
        {
            await GenerateSuggestionAsync();
        }
    }

    private async Task GenerateSuggestionAsync()
    {
        // The generating flag drops overlapping requests instead of queueing them.
        if (generating)
        {
            return;
        }

        generating = true;
        statusText.Text = "正在生成建议…";
        try
        {
            await session.GenerateAdviceAsync();
            // A successful generation shows the overlay if it is hidden and sets the toggle label
            // to match.
            if (!overlay.Visible)
            {
                overlay.ShowNearOwner(this);
            }
            overlayButton.Text = "隐藏窗";
            statusText.Text = "建议已更新。";
        }
        catch
        {
            // Any exception is absorbed and only the status text changes; the finally block clears
            // generating so the next request can run.
            statusText.Text = "建议服务暂时不可用，已显示安全提示。";
        }
        finally
        {
            generating = false;
        }
    }

    private void UpdateHighValueAlert(
        HighValueSceneGateDecision decision,
        string status = "",
        RealtimeSceneSnapshot? realtimeScene = null)
    {
        // Text and colour are computed before the disposal and thread checks, so both paths apply
        // the same values. A triggered decision shows the trigger label plus status cut to 18
        // characters and passed through TrimOrFallback; a skipped one is formatted by
        // FormatSkippedHighValueAlert.
        var trigger = DescribeHighValueTrigger(decision.TriggerType);
        var text = decision.ShouldTrigger
            ? "关键提醒：" + trigger + " · " + TrimUi(status, 18).TrimOrFallback("已触发")
            : FormatSkippedHighValueAlert(decision, trigger, realtimeScene);
        // A triggered decision gets the warm highlight, a skip whose reason starts with
        // "cooldown:" gets Gold, and every other skip gets Muted.
        var color = decision.ShouldTrigger
            ? Color.FromArgb(255, 202, 145)
            : decision.Reason.StartsWith("cooldown:", StringComparison.Ordinal) ? Gold : Muted;
        // A disposed form is left untouched and none of its labels are updated.
        if (IsDisposed)
        {
            return;
        }

        // On a non-UI thread the update is posted with BeginInvoke, and the method returns without
        // waiting for it to apply.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() =>
            {
                highValueAlertText = text;
                highValueAlert.Text = text;
                highValueAlert.ForeColor = color;
            }));
            return;
        }

        highValueAlertText = text;
        highValueAlert.Text = text;
        highValueAlert.ForeColor = color;
    }

    private void BuildRelationshipConfirmationMenu()
    {
        // Each item confirms its relationship for whatever target name is current at click time,
        // not at build time. The separator sets the "uncertain" choice apart from the four
        // definite ones.
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("确认关系：新粉", null, (_, _) => ConfirmCurrentAudienceRelationship(AudienceHostRelationship.NewFollower)));
        menu.Items.Add(new ToolStripMenuItem("确认关系：偶尔来", null, (_, _) => ConfirmCurrentAudienceRelationship(AudienceHostRelationship.Occasional)));
        menu.Items.Add(new ToolStripMenuItem("确认关系：经常来", null, (_, _) => ConfirmCurrentAudienceRelationship(AudienceHostRelationship.Frequent)));
        menu.Items.Add(new ToolStripMenuItem("确认关系：老粉", null, (_, _) => ConfirmCurrentAudienceRelationship(AudienceHostRelationship.OldFollower)));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("关系不确定", null, (_, _) => ConfirmCurrentAudienceRelationship(AudienceHostRelationship.Unknown)));
        highValueAlert.ContextMenuStrip = menu;
    }

    private void ConfirmCurrentAudienceRelationship(AudienceHostRelationship relationship)
    {
        // Without a target name nothing is sent to the gate; only the status text reports it.
        if (string.IsNullOrWhiteSpace(currentRelationshipTargetName))
        {
            statusText.Text = "当前没有可确认关系的目标观众。";
            return;
        }

        // The gate's boolean result chooses between the success message and the "not in this
        // session's audience cards" message.
        var nowMs = TimeSyncEngine.GetAdjustedTimestampMs("system");
        var applied = highValueSceneGate.ConfirmAudienceRelationship(currentRelationshipTargetName, relationship, nowMs);
        statusText.Text = applied
            ? $"已确认 {currentRelationshipTargetName}：{AudienceRelationshipCard.DescribeHostRelationship(relationship)}"
            : "目标观众当前不在本场观众卡中，未写入确认。";
    }

    private static string FormatSkippedHighValueAlert(
        HighValueSceneGateDecision decision,
        string trigger,
        RealtimeSceneSnapshot? realtimeScene)
    {
        // Readiness reasons come before all other formatting, so any "not_ready:" reason gives a
        // waiting message whatever the trigger type or score.
        var readinessAlert = FormatHighValueReadinessAlert(decision.Reason);
        if (!string.IsNullOrWhiteSpace(readinessAlert))
        {
            return readinessAlert;
        }

        // With no trigger or a non-positive score, the scene chooses the text. PK is checked
        // before link-mic, so a snapshot with both flags shows the PK wording.
        if (decision.TriggerType == "none" || decision.Score <= 0)
        {
            if (realtimeScene?.IsPkActive == true)
            {
                return "场景识别：PK/四人连麦中 · 暂无关键提醒";
            }

            if (realtimeScene?.IsLinkMicActive == true)
            {
                return "场景识别：连麦中 · 暂无关键提醒";
            }

            return "关键提醒：暂无关键节点";
        }

        // A cooldown reason reports the named trigger as handled and waiting for a new event.
        if (decision.Reason.StartsWith("cooldown:", StringComparison.Ordinal))
        {
            return "关键提醒：" + trigger + " 已处理，等待新事件";
        }

        // Any other skip with a real trigger and a positive score falls through to the generic
        // no-interruption message.
        return "关键提醒：暂无需要打断主播的明确事件";
    }

    private static string FormatHighValueReadinessAlert(string reason)
    {
        // Known reasons map to specific waiting messages, and an unlisted "not_ready:" reason such
        // as "not_ready:xyz" gets the generic one. Any other reason returns an empty string, which
        // the caller reads as "not a readiness case".
        return reason switch
        {
            "not_ready:mock_or_initial_frame" => "关键提醒：等待真实直播页数据，当前仍是 Mock/初始帧",
            "not_ready:no_live_session_id" => "关键提醒：等待本场直播 ID",
            "not_ready:not_live_status" => "关键提醒：等待确认直播中",
            "not_ready:no_live_metrics" => "关键提醒：等待本场第一帧有效指标",
            _ when reason.StartsWith("not_ready:", StringComparison.Ordinal) => "关键提醒：等待本场直播信号",
            _ => "",
        };
    }

    private static string DescribeHighValueTrigger(string triggerType)
    {
        // Unlisted trigger types, including "none", fall back to the ordinary-monitoring label
        // instead of throwing.
        return triggerType switch
        {
            "live_session_changed" => "新直播场次",
            "fresh_gift" => "刚收到礼物",
            "major_fresh_gift" => "刚收到高价值礼物",
            "accumulated_high_value_gift" => "短时累计高价值礼物",
            "concentrated_high_value_support" => "多人集中高价值支持",
            "hidden_high_value_gift" => "隐身高价值礼物",
            "gift_delta" => "礼物增长",
            "heat_jump" => "热度跳升",
            "comment_momentum" => "评论突然变多",
            "lottery_comment_prompt" => "福袋口令刷屏",
            "pk_or_link_mic_started" => "进入 PK/连麦",
            "pk_or_link_mic_active" => "PK/连麦持续",
            "pk_support_spike" => "PK支持爆发",
            "pk_rally_moment" => "PK拉票带队",
            "pk_result_question" => "PK输赢/惩罚追问",
            "link_mic_rhythm" => "连麦节奏机会",
            "monetization_comment" => "上票/支持弹幕机会",
            "persona_match_comment" => "人设弹幕匹配",
            "persona_mismatch_comment" => "人设弹幕冲突",
            "persona_comment_profiled" => "人设弹幕机会",
            "persona_comment_unprofiled" => "人设弹幕待建档",
            "high_value_question" => "高价值问题",
            "high_potential_fan" => "高潜粉丝活跃",
            "core_fan_active" => "核心粉活跃",
            "core_fan_departure" => "核心粉准备离场",
            "viewer_attention_boundary" => "观众明确表达关注边界",
            "content_continuation" => "观众希望继续当前内容",
            "persona_evaluation" => "真实人设评价",
            "small_room_emotional_connection" => "低在线一对一情绪互动",
            "small_room_persona_recognition" => "低在线一对一真实认可",
            "anchor_positive_momentum" => "正向互动势能",
            "solo_content_void" => "单人直播内容空档",
            "link_mic_round_gap" => "连麦回合空档",
            "audio_failure" => "直播声音故障",
            "visual_failure" => "直播画面故障",
            "high_value_user_online" => "高价值用户在线",
            "small_room_retention" => "小房间留人",
            "small_room_life_topic" => "小房间生活话题",
            "low_traffic_retention" => "低在线留人",
            "room_growth_pain" => "房间增长痛点",
            "command_traffic_to_momentum" => "口令流量转氛围",
            "commercial_gap_repair" => "商业转化前置",
            "silence_recovery" => "冷场修复",
            _ => "普通监测",
        };
    }

    private static string TrimUi(string value, int maxLength)
    {
        // Null becomes empty and whitespace is trimmed before cutting, so a 25-character value
        // with maxLength 18 returns its first 18 characters.
        var normalized = (value ?? "").Trim();
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength];
    }

    private static object CreateDiagnosticGateTrace(HighValueSceneGateDecision decision)
    {
        // The anonymous object takes its member names from the decision's properties, so renaming
        // a property there renames the matching trace field.
        return new
        {
            decision.ShouldTrigger,
            decision.TriggerType,
            decision.Reason,
            decision.Score,
            decision.CooldownKey,
            decision.TargetName,
            decision.TargetText,
            decision.EventValue,
            decision.EventCount,
            decision.EventTimestampMs,
            decision.IsHiddenTarget,
            decision.ContextComments,
            decision.SessionContribution,
        };
    }

    private static object? CreateDiagnosticFrameTrace(SignalFrame? frame)
    {
        if (frame is null)
        {
            return null;
        }

        // A missing key leaves its out variable at its default. The two JSON values are then cut
        // to 2000 and 1200 characters, and null becomes an empty string.
        frame.KeywordMap.TryGetValue("room.visible_comment_count", out var visibleComments);
        frame.KeywordMap.TryGetValue("room.fresh_comment_count", out var freshComments);
        frame.KeywordMap.TryGetValue("comment.events_json", out var commentEventsJson);
        frame.KeywordMap.TryGetValue("commerce.recent_gifts_json", out var recentGiftsJson);
        frame.KeywordMap.TryGetValue("live.session_id", out var liveSessionId);

        return new
        {
            frame.TimestampMs,
            frame.Source,
            frame.SourceType,
            frame.ViewerCount,
            commentList = frame.CommentList.Count,
            frame.LikeCount,
            frame.GiftCount,
            frame.LiveStatus,
            liveSessionId,
            visibleComments,
            freshComments,
            recentComments = frame.CommentList.TakeLast(8).ToArray(),
            commentEventsJson = TrimForDiagnostic(commentEventsJson, 2000),
            recentGiftsJson = TrimForDiagnostic(recentGiftsJson, 1200),
        };
    }

    private static string TrimForDiagnostic(string? value, int maxLength)
    {
        // Same handling as TrimUi: null becomes an empty string, and the trimmed value is cut to
        // maxLength.
        var normalized = (value ?? "").Trim();
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength];
    }

    private Task RefreshBehaviorAnalysisAsync()
    {
        LiveSyncTestLog.Write("BehaviorAnalysisSkipped", "reason=deep_advice_disabled");
        return Task.CompletedTask;
    }

    private bool ShouldRefreshAiInputsBeforeFastAdvice()
    {
        // Shadow mode always refreshes. Otherwise an unset or blank variable means no refresh, and
        // a set one must be 1, true, yes or on, in any letter case, to enable it.
        if (reminderShadowMode)
        {
            return true;
        }

        var configured = (Environment.GetEnvironmentVariable("LIVECOACH_FAST_REFRESH_AI_INPUTS") ?? "").Trim();
        if (string.IsNullOrWhiteSpace(configured))
        {
            return false;
        }

        return IsEnabledEnv("LIVECOACH_FAST_REFRESH_AI_INPUTS");
    }

    private static bool IsEnabledEnv(string name)
    {
        // Any other value, including 0, false or an unrecognized word, counts as disabled.
        var value = (Environment.GetEnvironmentVariable(name) ?? "").Trim();
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldDiscardFastAdviceResponse(
        long responseAgeMs,
        long frameDriftMs,
        SignalFrame currentFrame,
        HighValueSceneGateDecision decision)
    {
        // A frame whose live status lacks the live marker, or evidence the gate judges stale at
        // the current frame time, is discarded whatever its timing.
        if (!IsLiveStatusActive(currentFrame.LiveStatus))
        {
            return true;
        }

        if (!HighValueSceneGate.IsEvidenceFreshForPublish(decision, currentFrame.TimestampMs))
        {
            return true;
        }

        // Otherwise the response is discarded when it is older than its trigger's limit or the
        // frame has drifted too far. For example, a high_value_question response aged 29,000 ms
        // exceeds its 28,000 ms limit.
        return responseAgeMs > GetFastAdviceMaxAgeMs(decision)
            || frameDriftMs > FastAdviceFrameDriftMaxMs;
    }

    private static bool ShouldDiscardForCurrentSpecialHighLoad(
        HighValueSceneGateDecision decision,
        RealtimeSceneSnapshot scene)
    {
        // Outside PK and link-mic scenes this check never discards.
        if (!scene.IsPkActive && !scene.IsLinkMicActive)
        {
            return false;
        }

        // Failures, departures, attention boundaries, round gaps and high-value gift triggers stay
        // eligible during PK or link-mic.
        var protectedSpecialSceneTrigger = decision.TriggerType
            is "audio_failure"
                or "visual_failure"
                or "core_fan_departure"
                or "link_mic_round_gap"
                or "viewer_attention_boundary"
                or "hidden_high_value_gift"
                or "major_fresh_gift"
                or "accumulated_high_value_gift"
                or "concentrated_high_value_support"
                or "gift_with_high_value_comment";
        if (protectedSpecialSceneTrigger)
        {
            return false;
        }

        // Questions and continuation requests are kept when their normalized text contains one of
        // the listed PK or mic keywords.
        if ((decision.TriggerType == "high_value_question" || decision.TriggerType == "content_continuation")
            && AudienceRelationshipCard.ContainsAny(AudienceRelationshipCard.Normalize(decision.TargetText), ["pk", "比分", "票", "对面", "惩罚", "连麦", "麦上"]))
        {
            return false;
        }

        // Relationship actions and the listed conversation, small-room and momentum trigger types
        // are dropped during the special scene; anything else not matched above is kept.
        if (decision.RelationshipAction is not null
            || decision.TriggerType is "high_potential_viewer_conversation" or "low_density_audience_opportunity" or "core_audience_circle_active" or "persona_evaluation" or "small_room_emotional_connection" or "small_room_persona_recognition" or "solo_content_void" or "anchor_positive_momentum")
        {
            return true;
        }

        return false;
    }

    private static bool ShouldPreemptFastAdvice(
        HighValueSceneGateDecision? active,
        HighValueSceneGateDecision next)
    {
        // No active reminder, or one with the same cooldown key, never preempts.
        if (active is null
            || string.Equals(active.CooldownKey, next.CooldownKey, StringComparison.Ordinal))
        {
            return false;
        }

        // Preemption needs urgency at least 10 higher or score at least 12 higher. An active
        // high_value_question (78) is preempted by audio_failure (100), but persona_evaluation
        // (70) needs a score lead of 12.
        var activeUrgency = GetReminderUrgency(active.TriggerType);
        var nextUrgency = GetReminderUrgency(next.TriggerType);
        return nextUrgency >= activeUrgency + 10
            || next.Score >= active.Score + 12;
    }

    internal static int GetReminderUrgency(string triggerType)
    {
        // Unlisted types such as fresh_gift or heat_jump rank 55, above the momentum and gap
        // triggers but below questions.
        return triggerType switch
        {
            "audio_failure" or "visual_failure" => 100,
            "core_fan_departure" or "viewer_attention_boundary" => 95,
            "hidden_high_value_gift" or "major_fresh_gift" or "accumulated_high_value_gift" or "concentrated_high_value_support" or "gift_with_high_value_comment" => 90,
            "high_value_question" => 78,
            "persona_evaluation" or "content_continuation" => 70,
            "small_room_emotional_connection" or "small_room_persona_recognition" => 62,
            "anchor_positive_momentum" => 48,
            "link_mic_round_gap" or "solo_content_void" => 40,
            _ => 55,
        };
    }

    private static int GetFastAdviceMaxAgeMs(HighValueSceneGateDecision decision)
    {
        // Limits run from 20,000 ms for failures and departures to 32,000 ms for gap triggers, and
        // unlisted types get 28,000 ms. The same limit caps the turn wait.
        return decision.TriggerType switch
        {
            "audio_failure" or "visual_failure" or "core_fan_departure" => 20_000,
            "viewer_attention_boundary" or "hidden_high_value_gift" or "major_fresh_gift" or "accumulated_high_value_gift" or "concentrated_high_value_support" or "gift_with_high_value_comment" => 24_000,
            "persona_evaluation" or "high_value_question" or "content_continuation" => 28_000,
            "link_mic_round_gap" or "solo_content_void" => 32_000,
            "anchor_positive_momentum" => 26_000,
            _ => 28_000,
        };
    }

    private async Task WaitForSafeReminderMomentAsync(
        HighValueSceneGateDecision decision,
        long requestStartedMs,
        CancellationToken cancellationToken)
    {
        // Urgency 90 or more, meaning failures, departures, attention boundaries and high-value
        // gifts, skips the wait entirely.
        var urgency = GetReminderUrgency(decision.TriggerType);
        if (urgency >= 90)
        {
            return;
        }

        var scene = realtimeSceneTracker.GetSnapshot(session.CurrentFrame.TimestampMs);
        // During link-mic the wait also needs the other voice to be quiet and may last up to 4000
        // ms; otherwise only the anchor's pause matters, for up to 2500 ms.
        var waitForAnchorTurn = scene.IsLinkMicActive;
        var maxTurnWaitMs = waitForAnchorTurn ? 4000 : 2500;
        // The wait is capped by the response's remaining lifetime. A 28,000 ms limit with 26,500
        // ms already elapsed leaves 1500 ms, so at most 1500 ms is spent waiting.
        var responseAgeMs = Math.Max(0L, TimeSyncEngine.GetAdjustedTimestampMs("advice") - requestStartedMs);
        var remainingLifetimeMs = Math.Max(0L, GetFastAdviceMaxAgeMs(decision) - responseAgeMs);
        var maxWait = Math.Min(maxTurnWaitMs, remainingLifetimeMs);
        if (maxWait <= 0)
        {
            LiveSyncTestLog.Write(
                "FastAdviceTurnWaitSkipped",
                $"type={LiveSyncTestLog.Clean(decision.TriggerType)} reason=no_remaining_lifetime responseAgeMs={responseAgeMs}");
            return;
        }
        // Elapsed wait time uses the monotonic raw clock, separate from the adjusted timestamps
        // used for the response age.
        var started = TimeSyncEngine.GetMonotonicRawMs();
        var waited = false;
        while (TimeSyncEngine.GetMonotonicRawMs() - started < maxWait)
        {
            var semantic = contentFlowTracker.GetAnchorSemanticSnapshot(session.CurrentFrame.TimestampMs);
            // Polls every 250 ms and returns as soon as the speech condition clears, logging
            // alignment only if at least one poll had to wait.
            if (!semantic.IsAnchorRecentlySpeaking && (!waitForAnchorTurn || !semantic.IsOtherVoiceRecentlySpeaking))
            {
                if (waited)
                {
                    LiveSyncTestLog.Write(
                        "FastAdviceTurnAligned",
                        $"type={LiveSyncTestLog.Clean(decision.TriggerType)} mode={(waitForAnchorTurn ? "anchor_turn" : "pause")} waitedMs={TimeSyncEngine.GetMonotonicRawMs() - started}");
                }
                return;
            }

            waited = true;
            // Cancellation makes Task.Delay throw, which ends the wait with an exception for the
            // caller.
            await Task.Delay(250, cancellationToken);
        }

        // On timeout the method returns normally, so the caller continues even though speech never
        // paused.
        if (waited)
        {
            LiveSyncTestLog.Write(
                "FastAdviceTurnWaitExpired",
                $"type={LiveSyncTestLog.Clean(decision.TriggerType)} mode={(waitForAnchorTurn ? "anchor_turn" : "pause")} maxWaitMs={maxWait}");
        }
    }

    private static bool IsLiveStatusActive(string liveStatus)
    {
        // This is a substring match, so any status containing the live marker counts; null counts
        // as inactive.
        return (liveStatus ?? "").Contains("直播中", StringComparison.Ordinal);
    }

    private async Task<AiInputBuildStats> BuildAiInputsForAnalysisAsync(string capturesRoot, string source)
    {
        var waitStarted = TimeSyncEngine.GetMonotonicRawMs();
        // Builds wait on the shared semaphore, and a wait longer than 50 ms is logged.
        await aiInputBuildSemaphore.WaitAsync();
        var waitedMs = TimeSyncEngine.GetMonotonicRawMs() - waitStarted;
        if (waitedMs > 50)
        {
            LiveSyncTestLog.Write("AiInputBuildWait", $"source={source} waitedMs={waitedMs}");
        }

        try
        {
            // IOException is retried after 150 ms pauses while attempt is below 5, so the fifth
            // failure propagates; other exceptions propagate at once.
            var attempt = 1;
            while (true)
            {
                try
                {
                    // The build runs on a thread-pool thread, so the calling thread is not blocked
                    // while it runs.
                    return await Task.Run(() => new AiInputBuilder(capturesRoot).Build(false, false));
                }
                catch (IOException ex) when (attempt < 5)
                {
                    LiveSyncTestLog.Write("AiInputBuildRetry", $"source={source} attempt={attempt} reason={LiveSyncTestLog.Clean(ex.Message)}");
                    await Task.Delay(150);
                    attempt++;
                }
            }
        }
        finally
        {
            // Release sits in finally, so a build that throws never leaves the semaphore held.
            aiInputBuildSemaphore.Release();
        }
    }

    private void ApplySignalFrame(SignalFrame frame)
    {
        LiveSyncTestLog.Write("UIRefresh", $"view=Main type=SignalFrame source={frame.Source} provider={frame.SourceType} timestampMs={frame.TimestampMs} bucket={frame.TimeBucket}");
        var providerError = GetMetadata(frame, "provider.error", "");
        chromeStatus.Text = GetMetadata(frame, "provider.status", "等待连接 Chrome 调试端口");
        // Any provider error shows Orange, a DevTools source without an error shows Green, and
        // anything else shows Muted; the pulse label mirrors both text and colour.
        chromeStatus.ForeColor = !string.IsNullOrWhiteSpace(providerError) ? Orange : frame.SourceType == "DevTools" ? Green : Muted;
        pulseConnectionStatus.Text = chromeStatus.Text;
        pulseConnectionStatus.ForeColor = chromeStatus.ForeColor;
        var pageTitleValue = GetMetadata(frame, "provider.page_title", "");
        pageTitle.Text = string.IsNullOrWhiteSpace(pageTitleValue) ? "" : "页面：" + pageTitleValue;
        var rawText = GetMetadata(frame, "provider.raw_page_text", "读取成功后，这里显示页面文本摘要。");
        // Page text is cut to its first 2000 characters for display.
        rawPageText.Text = rawText.Length > 2000 ? rawText[..2000] : rawText;
        // 把本场数据边界传给声音服务。
        var sessionChanged = bool.TryParse(GetMetadata(frame, "live.session_changed", ""), out var parsedChanged) && parsedChanged;
        audioVoiceprintService.UpdateLiveSession(GetMetadata(frame, "live.session_id", ""), sessionChanged);
        if (sessionChanged)
        {
            // On a new session the gates, trackers, praise text and previous report are reset and
            // in-flight fast advice is cancelled. This happens before the frame is observed below,
            // so the evidence window starts fresh with the new session's first frame.
            reminderOpportunityValueGate.Reset();
            reminderExecutionTracker.Reset();
            coachEvidenceWindow.Reset();
            workDurationEncouragementScheduler.Reset();
            momentumPraiseText = "";
            overlay.UpdateMomentumPraise("");
            lastEmotionalCoachShadowTraceMs = 0;
            fastAdviceCancellation?.Cancel();
            previousBigBoardReport = null;
        }
        coachEvidenceWindow.ObserveSignalFrame(frame);
        liveStatus.Text = frame.LiveStatus;
        pulseLiveStatus.Text = frame.LiveStatus;
        // This uses exact equality, unlike the substring test in IsLiveStatusActive.
        pulseLiveStatus.ForeColor = string.Equals(frame.LiveStatus, "直播中", StringComparison.Ordinal) ? Green : Muted;
        parsedOnline.Text = frame.ViewerCount.ToString();
        onlineCount.Text = frame.ViewerCount.ToString();
        // An empty comment list shows placeholders; otherwise all comments are joined and the last
        // one is shown as the most recent.
        commentArea.Text = frame.CommentList.Count > 0 ? string.Join(" | ", frame.CommentList) : "unknown";
        recentComment.Text = frame.CommentList.Count > 0 ? frame.CommentList[^1] : "暂无评论";
        commentCount.Text = GetMetadata(frame, "room.comment_count", "0");
        engagement.Text = GetMetadata(frame, "provider.raw_engagement", $"点赞 {frame.LikeCount} / 礼物 {frame.GiftCount}");
        // Same parse rule as the session flag: only a value that parses as true marks the
        // microphone available.
        var micAvailable = bool.TryParse(GetMetadata(frame, "audio.microphone_available", ""), out var hasMic) && hasMic;
        micValue.Text = micAvailable ? "麦克风设备可用" : "未检测到麦克风";
        micValue.ForeColor = micAvailable ? Green : Orange;
        LiveSyncTestLog.Write("UIValues", $"viewers={onlineCount.Text} comments={commentCount.Text} recent={recentComment.Text}");
        ApplyWorkDurationEncouragement(frame);
        PushCoachUiState();
        // The fast-advice refresh is started without awaiting, so frame application returns before
        // any advice completes.
        _ = RefreshFastAdviceAsync();
    }
}
