/*
 * Backs the main window's self-check buttons and the commands sent from its embedded web UI.
 * Manual audio and capture checks pause their button while running, sample capture state and write
 * key=value lines to the test log along with a status-bar summary. Web messages are turned into
 * form actions, and the form pushes its UI state back to the page after each one. Small helper
 * classes do page switching, child-width syncing, high-value alert updates and the fast-advice
 * main reminder. That reminder re-checks latency, frame drift and scene before and after waiting
 * for a safe moment, then publishes it.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal sealed partial class MainForm : Form
{
    private async Task RunAudioSelfCheckAsync()
    {
        // The disabled button also acts as a busy flag, so a second trigger from the web command
        // path returns while a check is in progress.
        if (!audioSelfCheckButton.Enabled)
        {
            return;
        }

        audioSelfCheckButton.Enabled = false;
        // The modal box blocks until OK is pressed, so capture starts only after the user has been
        // told to play sound.
        MessageBox.Show(
            "点击确定后，请让直播间或电脑扬声器播放声音 10 秒。",
            "音频自检",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        // If capture is already live (collecting and not paused), the check only watches it and
        // leaves it running. Otherwise it starts capture for the check and stops it afterwards.
        var wasAudioRunning = collecting && !paused;
        statusText.Text = "音频自检中：请让直播间或电脑扬声器播放声音 10 秒。";
        try
        {
            if (!wasAudioRunning)
            {
                audioCaptureService.Start();
            }

            // Waits 12 seconds, 2 more than the 10 the user was asked to play sound for.
            // ConfigureAwait(true) resumes on the UI thread so the controls below can be touched.
            await Task.Delay(TimeSpan.FromSeconds(12)).ConfigureAwait(true);
            if (!wasAudioRunning)
            {
                audioCaptureService.Stop();
            }

            // The snapshot is loaded on a pool thread and then applied on the UI thread. A null
            // Latest means no segment was produced, and the log line then holds only the
            // five-minute counters.
            var snapshot = await Task.Run(LoadAudioUiSnapshot).ConfigureAwait(true);
            ApplyAudioUiSnapshot(snapshot);
            var latest = snapshot.Latest;
            LiveSyncTestLog.Write(
                "AudioSelfCheckReport",
                latest == null
                    ? $"status=no_segment segments5m={snapshot.Segments5m} failures5m={snapshot.Failures5m}"
                    : $"status=segment source={latest.Source} startTimestampMs={latest.StartTimestampMs} durationMs={latest.DurationMs} wavPath={latest.WavPath} rmsVolume={latest.RmsVolume:F6} peakVolume={latest.PeakVolume:F6} silenceRatio={latest.SilenceRatio:F6} clippingRatio={latest.ClippingRatio:F6} captureQuality={latest.CaptureQuality} segments5m={snapshot.Segments5m} failures5m={snapshot.Failures5m}");
            statusText.Text = latest == null
                ? "音频自检完成：未生成音频片段，请检查系统播放设备或直播间声音。"
                : $"音频自检完成：rms {latest.RmsVolume:F6} / peak {latest.PeakVolume:F6} / silence {latest.SilenceRatio:F6} / {latest.CaptureQuality}";
        }
        catch (Exception ex)
        {
            LiveSyncTestLog.Write("AudioSelfCheckReport", "status=error message=" + LiveSyncTestLog.Clean(ex.Message));
            statusText.Text = "音频自检失败：" + ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the button is never left disabled.
            audioSelfCheckButton.Enabled = true;
        }
    }

    private async Task CaptureNowAsync()
    {
        // A selected window is required because the capture engine grabs that window's area.
        if (selectedWindowContext == null)
        {
            statusText.Text = "请先确认一个直播窗口，再执行立即截图自检。";
            return;
        }

        captureNowButton.Enabled = false;
        statusText.Text = "正在执行立即截图自检…";
        try
        {
            // Exceptions are not caught here. The finally still re-enables the button, and the web
            // message handler reports the error.
            var captured = await captureEngine.CaptureNowAsync("manual", CancellationToken.None).ConfigureAwait(true);
            // A null result means the capture failed. Size uses integer division, so 150,000 bytes
            // shows as 146 KB.
            statusText.Text = captured == null
                ? "立即截图未成功，请确认窗口没有关闭且采集区域仍在窗口内。"
                : $"立即截图完成：{captured.ImageBytes.Length / 1024} KB";
            WriteCaptureSelfCheckReport("manual_capture");
        }
        finally
        {
            captureNowButton.Enabled = true;
        }
    }

    /// <summary>
    /// Writes two log lines: capture health counters with the storage queue, and the state of the
    /// dry microphone source with the transcription backlog. The windowMs value is a fixed literal,
    /// not measured.
    /// </summary>
    private void WriteCaptureHealthLog()
    {
        var health = CaptureHealthStats.GetSnapshot();
        var queue = captureStorage.GetStats();
        LiveSyncTestLog.Write(
            "CaptureHealthStats",
            $"windowMs=300000 heartbeat={health.HeartbeatCount} archive={health.ArchiveCount} event={health.EventCount} " +
            $"failedCapture={health.FailedCaptureCount} darkFrame={health.DarkFrameCount} frozenFrame={health.FrozenFrameCount} " +
            $"storageDrop={health.StorageDropCount} queueCount={queue.PendingCount} timelineBytes={queue.TimelineBytes} avgImageBytes={health.AverageImageBytes}");
        LiveSyncTestLog.Write(
            "AudioSourceHealth",
            $"dryEnabled={dryMicrophoneEnabled} dryStarted={dryMicrophoneCaptureService.IsStarted} dryDeviceId={dryMicrophoneCaptureService.DeviceId} " +
            $"dryDeviceName={LiveSyncTestLog.Clean(dryMicrophoneCaptureService.DeviceName)} asrPending={audioTranscriptionService.PendingCount}");
    }

    /// <summary>
    /// Derives pass/fail flags from the health snapshot and the storage stats, logs them all under
    /// the trigger name, and shows a short summary.
    /// </summary>
    private void WriteCaptureSelfCheckReport(string trigger)
    {
        var health = CaptureHealthStats.GetSnapshot();
        var queue = captureStorage.GetStats();
        var selected = selectedWindowContext;
        var roiExists = selected != null;
        // Counts as a successful screenshot if any image has been measured or storage has a last
        // image path.
        var screenshotSuccess = health.AverageImageBytes > 0 || !string.IsNullOrWhiteSpace(queue.LastImagePath);
        // The timeline file must exist and be non-empty.
        var timelineOk = File.Exists(captureStorage.TimelinePath) && queue.TimelineBytes > 0;
        // The "stable" label needs at least 120 heartbeats in the snapshot. 119 reports as not
        // enough.
        var hasFiveMinuteHeartbeat = health.HeartbeatCount >= 120;
        // More than 50 pending items counts as a backlog, so exactly 50 does not.
        var queueBacklog = queue.PendingCount > 50;
        var averageImageKb = health.AverageImageBytes / 1024;
        LiveSyncTestLog.Write(
            "CaptureSelfCheckReport",
            $"trigger={trigger} selectedWindow={roiExists} hwnd={(selected != null ? $"0x{selected.Hwnd:X}" : "none")} " +
            $"roi={(selected != null ? selected.Bounds.ToString() : "none")} heartbeatStable={hasFiveMinuteHeartbeat} heartbeat5m={health.HeartbeatCount} " +
            $"screenshotSuccess={screenshotSuccess} darkFrame={health.DarkFrameCount > 0} frozenFrame={health.FrozenFrameCount > 0} " +
            $"avgImageKB={averageImageKb} queueBacklog={queueBacklog} queueCount={queue.PendingCount} " +
            $"timelineOk={timelineOk} timelineBytes={queue.TimelineBytes} failedCapture={health.FailedCaptureCount} storageDrop={health.StorageDropCount}");
        statusText.Text = $"画面采集自检：窗口{(roiExists ? "已选中" : "未选中")} / 心跳{(hasFiveMinuteHeartbeat ? "稳定" : "不足5分钟或不稳定")} / 截图{(screenshotSuccess ? "成功" : "未成功")} / 队列{queue.PendingCount}";
    }

    private void OpenLastCapture()
    {
        // Both a blank path and a file that has since been deleted lead to the same message.
        if (string.IsNullOrWhiteSpace(lastCapturePath) || !File.Exists(lastCapturePath))
        {
            statusText.Text = "还没有可打开的最近截图。";
            return;
        }

        try
        {
            // Shell execute opens the image in whatever program is associated with its file type.
            // Failures, such as no association, are shown in the status bar.
            Process.Start(new ProcessStartInfo { FileName = lastCapturePath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            statusText.Text = "无法打开最近截图：" + ex.Message;
        }
    }

    private void UpdateLatestCapturePreview(string imagePath)
    {
        if (!File.Exists(imagePath))
        {
            return;
        }

        try
        {
            // ReadWrite sharing lets the file be read while another handle still has it open for
            // writing.
            using var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var source = Image.FromStream(stream);
            // Copying into a new Bitmap detaches the image from the stream, which Image.FromStream
            // otherwise needs kept open. The stream can then be disposed at the end of this block.
            var clone = new Bitmap(source);
            // The new image is assigned before the old one is disposed, so the PictureBox never
            // holds a disposed image. lastCapturePath changes only when loading succeeds.
            var oldImage = latestCapturePreview.Image;
            latestCapturePreview.Image = clone;
            oldImage?.Dispose();
            lastCapturePath = imagePath;
            openLastCaptureButton.Enabled = true;
            latestCapturePreviewText.Text = "最近截图预览：" + Path.GetFileName(imagePath);
        }
        catch (Exception ex)
        {
            latestCapturePreviewText.Text = "最近截图预览失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Safe to call from any thread. Once the form is disposed the action is dropped. From a worker
    /// thread it is queued with BeginInvoke and not waited for. On the UI thread it runs at once.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(action);
            return;
        }

        action();
    }

    /// <summary>
    /// Returns the fallback only when the key is missing. A present key with an empty value returns
    /// that empty value.
    /// </summary>
    private static string GetMetadata(SignalFrame frame, string key, string fallback = "")
    {
        if (!frame.KeywordMap.TryGetValue(key, out var value))
        {
            return fallback;
        }

        return value;
    }

    /// <summary>
    /// This is async void, so the catch is what keeps command failures out of the event loop and in
    /// the status bar.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Property names match case-insensitively. Malformed JSON throws and lands in the
            // catch.
            var message = JsonSerializer.Deserialize<CoachUiMessage>(
                e.WebMessageAsJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Blank or null commands and unknown command names do nothing. The finally still
            // pushes the UI state.
            if (message == null || string.IsNullOrWhiteSpace(message.Command))
            {
                return;
            }

            switch (message.Command)
            {
                case "start":
                    StartCollecting();
                    break;
                case "stop":
                    StopCollecting();
                    break;
                case "pause":
                    TogglePause();
                    break;
                case "overlay":
                    ToggleOverlay();
                    break;
                case "read":
                    // Await-based commands hold off the finally until they finish, so the pushed
                    // state shows their result.
                    await RefreshChromeAsync(true);
                    break;
                case "capture-now":
                    await CaptureNowAsync();
                    break;
                case "capture-report":
                    WriteCaptureSelfCheckReport("manual");
                    break;
                case "open-captures":
                    OpenCapturesFolder();
                    break;
                case "open-last-capture":
                    OpenLastCapture();
                    break;
                case "open-audio":
                    OpenAudioFolder();
                    break;
                case "play-audio":
                    PlayLastAudioSegment();
                    break;
                case "audio-check":
                    await RunAudioSelfCheckAsync();
                    break;
                case "doubao-defaults":
                    ApplyDoubaoDefaults();
                    break;
                case "save-ai":
                    SaveAiConfigFromWeb(message);
                    break;
                case "clear-key":
                    // Clearing the input before saving from the UI stores the key as empty.
                    aiApiKeyInput.Clear();
                    SaveAiConfigFromUi();
                    break;
                case "window-min":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "window-max":
                    // Toggles between maximized and normal, so a minimized window goes to
                    // maximized.
                    WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                    break;
                case "window-close":
                    Close();
                    break;
                case "window-drag":
                    ReleaseCapture();
                    SendMessage(Handle, 161, 2, 0);
                    break;
            }
        }
        catch (Exception ex)
        {
            statusText.Text = "界面指令执行失败：" + ex.Message;
        }
        finally
        {
            // Runs on every path, including the early return and failures, so the page always gets
            // the current state back.
            PushCoachUiState();
        }
    }

    /// <summary>
    /// Shared dark palette. Card, Muted and Accent also drive the tab highlight in PageSwitcher.
    /// </summary>
    private static readonly Color Bg = Color.FromArgb(7, 10, 14);
    private static readonly Color Card = Color.FromArgb(17, 22, 31);
    private static readonly Color Card2 = Color.FromArgb(24, 31, 42);
    private static readonly Color Accent = Color.FromArgb(94, 234, 212);
    private static readonly Color Accent2 = Color.FromArgb(125, 246, 199);
    private static readonly Color Purple = Color.FromArgb(167, 139, 250);
    private static readonly Color Muted = Color.FromArgb(164, 176, 194);
    private static readonly Color Green = Color.FromArgb(52, 211, 153);
    private static readonly Color Orange = Color.FromArgb(251, 146, 60);
    private static readonly Color Gold = Color.FromArgb(251, 191, 36);
    private static readonly Color Line = Color.FromArgb(42, 53, 68);

    /// <summary>
    /// Holds the tab buttons, the content host and one page per tab. Buttons and pages share
    /// indexes, and all three fields must be set before use.
    /// </summary>
    private sealed class PageSwitcher
    {
        public List<Button> buttons;
        public Panel host;
        public FlowLayoutPanel[] pages;

        internal void HighlightButton(int selectedIndex)
        {
            for (var index = 0; index < buttons.Count; index++)
            {
                var selected = index == selectedIndex;
                // The selected tab takes the card color, white text and accent border. The others
                // take fixed dimmer colors.
                buttons[index].BackColor = selected ? Card : Color.FromArgb(10, 15, 22);
                buttons[index].ForeColor = selected ? Color.White : Muted;
                buttons[index].FlatAppearance.BorderColor = selected ? Accent : Color.FromArgb(38, 52, 66);
            }
        }

        internal void ShowPage(int selectedIndex)
        {
            // Clear removes the current page without disposing it, so every page can be shown
            // again later.
            host.Controls.Clear();
            var page = pages[selectedIndex];
            page.Dock = DockStyle.Fill;
            host.Controls.Add(page);
            HighlightButton(selectedIndex);
        }
    }

    /// <summary>
    /// One instance per tab button, with that button's index stored for its click handler.
    /// </summary>
    private sealed class PageButtonHandler
    {
        public int pageIndex;
        public PageSwitcher switcher;

        internal void OnClick(object sender, EventArgs e)
        {
            switcher.ShowPage(pageIndex);
        }
    }

    private sealed class StackWidthSync
    {
        public FlowLayoutPanel stack;

        internal void ResizeChildren()
        {
            // Children fill the client width minus 26 pixels, but never go below 520. An 800-pixel
            // panel gives 774, while a 400-pixel panel still gives 520 and the children overflow.
            var width = Math.Max(520, stack.ClientSize.Width - 26);
            foreach (Control child in stack.Controls)
            {
                child.Width = width;
            }
        }

        internal void OnStackResize(object sender, EventArgs e)
        {
            ResizeChildren();
        }
    }

    private sealed class HighValueAlertUpdate
    {
        public HighValueSceneGateDecision decision;
        public MainForm form;
        public string text;
        public Color color;

        internal void Apply()
        {
            // Prefers the relationship action's display name. A blank name or the literal "***"
            // leaves the current target name and cursor as they were.
            var targetName = decision.RelationshipAction?.DisplayName ?? decision.TargetName;
            if (!string.IsNullOrWhiteSpace(targetName) && targetName != "***")
            {
                form.currentRelationshipTargetName = targetName.Trim();
                form.highValueAlert.Cursor = Cursors.Hand;
            }

            // The text is kept in a field as well as on the label, so the state pushed to the web
            // UI can carry it. This writes controls directly, so it must run on the UI thread.
            form.highValueAlertText = text;
            form.highValueAlert.Text = text;
            form.highValueAlert.ForeColor = color;
            form.PushCoachUiState();
        }
    }

    /// <summary>
    /// State of one fast-advice request. It is published at most once, and
    /// mainReminderRejectedForLatency records a deadline miss.
    /// </summary>
    private sealed class FastAdviceMainRequest
    {
        public MainForm form;
        public HighValueSceneGateDecision gateDecision;
        public CancellationTokenSource mainRequestCancellation;
        public bool mainReminderPublished;
        public long requestStartedMs;
        public long requestFrameTimestampMs;
        public bool mainReminderRejectedForLatency;
        public bool reminderExpectsDirections;
        public bool publishedExpectsDirections;
        public string reminderId;
        public string reminderEventId;
        public string reminderTargetAudienceId;
        public int reminderPriority;
        public long reminderExpiresAtMs;
        public long mainReminderPublishedAtMs;

        internal async Task PublishMainAsync(FastCoachPartialAdvice @partial)
        {
            // Makes the method one-shot, and a partial without a teleprompter line is ignored.
            if (mainReminderPublished || string.IsNullOrWhiteSpace(@partial.TeleprompterLine))
            {
                return;
            }

            var responseReceivedMs = TimeSyncEngine.GetAdjustedTimestampMs("advice");
            // Age is clamped at zero. For example, a start at 10,000 and a receipt at 10,800 give
            // 800 ms, checked against the display deadline.
            var responseAgeMs = Math.Max(0, responseReceivedMs - requestStartedMs);
            var frameDriftMs = Math.Abs(form.session.CurrentFrame.TimestampMs - requestFrameTimestampMs);
            if (responseAgeMs > FastAdviceMainDisplayDeadlineMs)
            {
                // Only the deadline path sets the latency flag. The stale-response discard below
                // returns without it.
                mainReminderRejectedForLatency = true;
                LiveSyncTestLog.Write("FastAdviceMainDiscarded", $"reason=main_display_deadline responseAgeMs={responseAgeMs} deadlineMs={FastAdviceMainDisplayDeadlineMs}");
                return;
            }

            if (ShouldDiscardFastAdviceResponse(
                responseAgeMs,
                frameDriftMs,
                form.session.CurrentFrame,
                gateDecision))
            {
                LiveSyncTestLog.Write("FastAdviceMainDiscarded", $"reason=stale_response responseAgeMs={responseAgeMs} frameDriftMs={frameDriftMs} advice={LiveSyncTestLog.Clean(@partial.TeleprompterLine)}");
                return;
            }

            // Waiting for a safe moment takes time, so age, frame drift and staleness are all
            // measured again afterwards.
            await form.WaitForSafeReminderMomentAsync(gateDecision, requestStartedMs, mainRequestCancellation.Token);
            responseReceivedMs = TimeSyncEngine.GetAdjustedTimestampMs("advice");
            responseAgeMs = Math.Max(0, responseReceivedMs - requestStartedMs);
            frameDriftMs = Math.Abs(form.session.CurrentFrame.TimestampMs - requestFrameTimestampMs);
            if (responseAgeMs > FastAdviceMainDisplayDeadlineMs)
            {
                mainReminderRejectedForLatency = true;
                LiveSyncTestLog.Write("FastAdviceMainDiscarded", $"reason=main_display_deadline_after_turn_wait responseAgeMs={responseAgeMs} deadlineMs={FastAdviceMainDisplayDeadlineMs}");
                return;
            }

            if (ShouldDiscardFastAdviceResponse(responseAgeMs, frameDriftMs, form.session.CurrentFrame, gateDecision))
            {
                LiveSyncTestLog.Write("FastAdviceMainDiscarded", $"reason=expired_while_waiting_for_turn responseAgeMs={responseAgeMs} frameDriftMs={frameDriftMs}");
                return;
            }

            var finalScene = form.realtimeSceneTracker.GetSnapshot(form.session.CurrentFrame.TimestampMs);
            // Drops the advice if the room has entered a special high-load scene since the
            // request.
            if (ShouldDiscardForCurrentSpecialHighLoad(gateDecision, finalScene))
            {
                LiveSyncTestLog.Write("FastAdviceMainDiscarded", "reason=room_entered_special_high type=" + LiveSyncTestLog.Clean(gateDecision.TriggerType));
                return;
            }

            var finalText = string.Join(" ", @partial.ImmediateBenefit, @partial.FollowUpDirection, @partial.DeliveryCue, @partial.TeleprompterLine);
            // With at least one scene sample showing link mic inactive, advice mentioning PK (any
            // case) or link mic is dropped. With no samples, this check is skipped.
            if (finalScene.SampleCount > 0 && !finalScene.IsLinkMicActive &&
                (finalText.Contains("PK", StringComparison.OrdinalIgnoreCase) || finalText.Contains("连麦", StringComparison.Ordinal)))
            {
                LiveSyncTestLog.Write("FastAdviceMainDiscarded", "reason=scene_returned_solo advice=" + LiveSyncTestLog.Clean(@partial.TeleprompterLine));
                return;
            }

            // The gate is marked generated before publishing and its cooldown is committed only
            // after publishing and writing evidence, both at the post-wait receipt time.
            form.highValueSceneGate.MarkGenerated(gateDecision, responseReceivedMs);
            // Directions are flagged only when both the request and this partial expect them.
            var hasDirections = reminderExpectsDirections && @partial.ExpectsDirections;
            publishedExpectsDirections = hasDirections;
            form.session.PublishExternalAdvice(
                @partial.TeleprompterLine,
                form.reminderShadowMode ? "FastCoachShadowMain" : "FastCoachMain",
                @partial.ImmediateBenefit,
                @partial.FollowUpDirection,
                @partial.DeliveryCue,
                @partial.TeleprompterLine,
                "",
                gateDecision.TriggerType,
                reminderId,
                reminderEventId,
                reminderTargetAudienceId,
                reminderPriority,
                reminderExpiresAtMs,
                "main",
                1,
                hasDirections);
            // In shadow mode the advice is published under a shadow source and recorded, but not
            // registered for execution tracking, and the evidence marks it as not pushed.
            if (!form.reminderShadowMode)
            {
                form.reminderExecutionTracker.Register(
                    gateDecision.TriggerType,
                    @partial.TeleprompterLine,
                    responseReceivedMs,
                    gateDecision.RelationshipAction?.TaskId ?? "",
                    gateDecision.RelationshipAction?.DisplayName ?? gateDecision.TargetName);
            }
            form.reminderShadowEvidence.Write(
                "main_ready",
                new
                {
                    gateDecision.TriggerType,
                    gateDecision.Score,
                    gateDecision.TargetName,
                    gateDecision.TargetText,
                    @partial.TeleprompterLine,
                    @partial.ImmediateBenefit,
                    @partial.FollowUpDirection,
                    @partial.DeliveryCue,
                    @partial.LatencyMs,
                    PushedToAnchor = !form.reminderShadowMode,
                    ExpectsDirections = hasDirections
                });
            form.highValueSceneGate.CommitCooldown(gateDecision, responseReceivedMs);
            mainReminderPublished = true;
            mainReminderPublishedAtMs = responseReceivedMs;
            // Alert text has three states: shadow recorded, shown with more to come, or shown in
            // full.
            form.UpdateHighValueAlert(
                gateDecision,
                form.reminderShadowMode ? "影子主提醒已记录，未推送主播" : (hasDirections ? "主提醒已显示，正在补充说明" : "下一步动作和收益已显示"));
            LiveSyncTestLog.Write(
                form.reminderShadowMode ? "FastAdviceShadowMainRecorded" : "FastAdviceMainPublished",
                $"latencyMs={@partial.LatencyMs} type={LiveSyncTestLog.Clean(gateDecision.TriggerType)} advice={LiveSyncTestLog.Clean(@partial.TeleprompterLine)}");
        }
    }
}
