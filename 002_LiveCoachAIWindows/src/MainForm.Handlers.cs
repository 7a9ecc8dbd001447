/*
 * Routes capture-layer output (metadata frames, heartbeats, event and archive image frames, audio
 * segments and transcripts) into the trackers, the capture storage queue, the main-form labels and
 * the remote advice relay. The advice text fields are shared state: ApplyAdvice writes them, the
 * work-duration relay and CurrentTeleprompterLineForRelay read them, and
 * ClearStaleMultiHostAdviceForSoloScene wipes them. The last-capture timestamps are written with
 * Interlocked and read back by WriteRuntimeHealth for the runtime-health JSON file. Label changes
 * go through RunOnUiThread or BeginInvoke. When reminderShadowMode is set, both relay paths write
 * shadow evidence instead of publishing. The audio panel is rebuilt from files read on a worker
 * thread and then applied on the UI thread.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;

namespace LiveCoachAI.Windows;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Publishes a work-duration encouragement only when the scheduler reports a change. A
    /// whitespace-only text counts as a clear, so the overlay is emptied and the log names it as
    /// cleared. The relay reuses the current advice fields; with no current advice it sends empty
    /// ids, priority 0, expiry 0, version 1 and no directions.
    /// </summary>
    private void ApplyWorkDurationEncouragement(SignalFrame frame)
    {
        // Missing metadata keys reach the scheduler as empty strings, not null.
        var update = workDurationEncouragementScheduler.Observe(
            GetMetadata(frame, "live.session_id", ""),
            GetMetadata(frame, "live.duration", ""),
            frame.TimestampMs);
        if (!update.Changed)
        {
            return;
        }
        // Stored before publishing, because the relay call below reads momentumPraiseText as its
        // praise field.
        momentumPraiseText = update.Text;
        overlay.UpdateMomentumPraise(update.Text);
        LiveSyncTestLog.Write(
            string.IsNullOrWhiteSpace(update.Text) ? "WorkDurationEncouragementCleared" : "WorkDurationEncouragementPublished",
            $"reason={update.Reason} completedHour={update.CompletedHour} durationMinutes={update.DurationMinutes:F1} text={LiveSyncTestLog.Clean(update.Text)}");
        // In shadow mode the update is only recorded as evidence with Relayed=false, and nothing
        // is sent to the publisher.
        if (reminderShadowMode)
        {
            reminderShadowEvidence.Write("work_duration_metadata", new
            {
                update.Reason,
                update.CompletedHour,
                update.DurationMinutes,
                update.Text,
                Relayed = false
            });
            return;
        }
        var current = session.CurrentAdvice;
        // The current teleprompter line goes out as both the advice text and the teleprompter
        // line, tagged with source "WorkDurationEncouragement" and phase "metadata".
        remoteAdvicePublisher.Publish(
            CurrentTeleprompterLineForRelay(),
            "",
            frame,
            "WorkDurationEncouragement",
            frame.TimestampMs,
            adviceDiagnosisText,
            adviceWhyItMattersText,
            adviceNextMoveText,
            CurrentTeleprompterLineForRelay(),
            momentumPraiseText,
            current?.EventType ?? "",
            current?.ReminderId ?? "",
            current?.EventId ?? "",
            current?.TargetAudienceId ?? "",
            current?.Priority ?? 0,
            current?.ExpiresAtMs ?? 0,
            "metadata",
            current?.ReminderVersion ?? 1,
            current?.ExpectsDirections ?? false,
            current?.Directions);
    }

    /// <summary>
    /// Frames whose source is exactly "system" are kept out of the capture timeline; every other
    /// frame is queued for storage.
    /// </summary>
    private void HandleSignalFrameTimeline(SignalFrame frame)
    {
        if (string.Equals(frame.Source, "system", StringComparison.Ordinal))
        {
            return;
        }

        captureStorage.Enqueue(CaptureStreamItem.FromSignalFrame(frame));
    }

    private void HandleAudioSegmentRecorded(AudioSegmentRecord record)
    {
        // Stored atomically because WriteRuntimeHealth reads it with Interlocked.Read.
        Interlocked.Exchange(ref lastAudioSegmentAtMs, record.EndTimestampMs);
        captureStorage.Enqueue(CaptureStreamItem.FromAudioSegment(record));
        audioTranscriptionService.Enqueue(record);
    }

    /// <summary>
    /// Decides which analysers see a transcript. Dry-microphone transcripts feed every tracker,
    /// including reminder execution. Other-voice transcripts, or any transcript while the dry
    /// microphone is not running, feed only content flow and the evidence window. A non-other
    /// mixed-audio transcript while the dry microphone runs is dropped from analysis as a
    /// duplicate.
    /// </summary>
    private void HandleAudioTranscriptRecorded(AudioTranscriptRecord record)
    {
        // The voiceprint service returns the record with the source and speaker role used by every
        // branch below.
        var semanticRecord = audioVoiceprintService.Observe(record);
        var isDryMicrophoneTranscript = AudioVoiceprintService.IsExplicitDryMicrophoneSource(semanticRecord.Source);
        var isOtherRole = string.Equals(semanticRecord.SpeakerRole, "other_voice_like", StringComparison.OrdinalIgnoreCase);
        // Both the setting and a started capture service are needed; with the setting on but the
        // service stopped, mixed audio still feeds analysis.
        var dryMicrophoneOwnsCurrentContent = dryMicrophoneEnabled && dryMicrophoneCaptureService.IsStarted;
        if (isDryMicrophoneTranscript)
        {
            contentFlowTracker.ObserveTranscript(semanticRecord);
            coachEvidenceWindow.ObserveTranscript(semanticRecord);
            reminderExecutionTracker.Observe(semanticRecord);
            // Each confirmed execution signal returned after this observation is forwarded to the
            // high-value scene gate.
            foreach (var executionSignal in reminderExecutionTracker.DrainConfirmedSignals())
            {
                highValueSceneGate.ObserveReminderExecution(executionSignal);
            }
        }
        else if (isOtherRole || !dryMicrophoneOwnsCurrentContent)
        {
            contentFlowTracker.ObserveTranscript(semanticRecord);
            coachEvidenceWindow.ObserveTranscript(semanticRecord);
        }
        else
        {
            LiveSyncTestLog.Write(
                "MixedAudioAnchorDuplicateSuppressed",
                $"source={LiveSyncTestLog.Clean(semanticRecord.Source)} role={LiveSyncTestLog.Clean(semanticRecord.SpeakerRole)} segment={LiveSyncTestLog.Clean(semanticRecord.SegmentId)} reason=dry_microphone_is_authoritative");
        }
        // Stored in every branch, so a suppressed duplicate still appears in the timeline.
        captureStorage.Enqueue(CaptureStreamItem.FromAudioTranscript(semanticRecord));
    }

    /// <summary>
    /// Copies an advice event into the stored text fields and the main panel, then either records
    /// shadow evidence or relays it. Later relays (work duration, CurrentTeleprompterLineForRelay)
    /// read these stored fields.
    /// </summary>
    private void ApplyAdvice(AdviceEvent adviceEvent)
    {
        LiveSyncTestLog.Write("UIRefresh", "view=Main type=AdviceEvent source=" + adviceEvent.SignalFrame.SourceType);
        adviceDiagnosisText = adviceEvent.Diagnosis;
        adviceWhyItMattersText = adviceEvent.WhyItMatters;
        adviceNextMoveText = adviceEvent.NextMove;
        // A blank teleprompter line falls back to the plain advice text.
        adviceTeleprompterLineText = string.IsNullOrWhiteSpace(adviceEvent.TeleprompterLine) ? adviceEvent.Advice : adviceEvent.TeleprompterLine;
        // Blank praise leaves the earlier praise in place, such as a work-duration message.
        if (!string.IsNullOrWhiteSpace(adviceEvent.MomentumPraise))
        {
            momentumPraiseText = adviceEvent.MomentumPraise;
        }
        suggestion.Text = FormatStructuredAdvice(adviceEvent);
        PushCoachUiState();
        // Shadow mode logs the suppressed relay and records the reminder fields as evidence, then
        // returns before publishing.
        if (reminderShadowMode)
        {
            LiveSyncTestLog.Write(
                "ReminderShadowRelaySuppressed",
                $"event={LiveSyncTestLog.Clean(adviceEvent.EventType)} phase={LiveSyncTestLog.Clean(adviceEvent.ReminderPhase)} advice={LiveSyncTestLog.Clean(adviceEvent.TeleprompterLine)}");
            reminderShadowEvidence.Write("relay_suppressed", new
            {
                adviceEvent.EventType,
                adviceEvent.ReminderId,
                adviceEvent.EventId,
                adviceEvent.TargetAudienceId,
                adviceEvent.Priority,
                adviceEvent.ReminderPhase,
                adviceEvent.ReminderVersion,
                adviceEvent.TeleprompterLine,
                adviceEvent.Directions
            });
            return;
        }
        // Sends the stored teleprompter line and praise rather than the event's raw fields, so the
        // fallbacks applied above reach the relay.
        remoteAdvicePublisher.Publish(
            adviceEvent.Advice,
            "",
            adviceEvent.SignalFrame,
            adviceEvent.SignalFrame.SourceType,
            adviceEvent.TimestampMs,
            adviceEvent.Diagnosis,
            adviceEvent.WhyItMatters,
            adviceEvent.NextMove,
            adviceTeleprompterLineText,
            momentumPraiseText,
            adviceEvent.EventType,
            adviceEvent.ReminderId,
            adviceEvent.EventId,
            adviceEvent.TargetAudienceId,
            adviceEvent.Priority,
            adviceEvent.ExpiresAtMs,
            adviceEvent.ReminderPhase,
            adviceEvent.ReminderVersion,
            adviceEvent.ExpectsDirections,
            adviceEvent.Directions);
    }

    private static string FormatStructuredAdvice(AdviceEvent adviceEvent)
    {
        return CoachAdviceDisplayFormatter.FormatForMainPanel(adviceEvent);
    }

    /// <summary>
    /// Returns the stored teleprompter line, or the panel text when that is blank. After a
    /// solo-scene clear this is the waiting placeholder.
    /// </summary>
    private string CurrentTeleprompterLineForRelay()
    {
        if (!string.IsNullOrWhiteSpace(adviceTeleprompterLineText))
        {
            return adviceTeleprompterLineText;
        }
        return suggestion.Text;
    }

    /// <summary>
    /// Commits the selection, then starts capture on it. The self-check timer is stopped and
    /// restarted so its interval counts from this selection, and the retry timer stops because a
    /// window is now held.
    /// </summary>
    private void ApplySelectedWindow(SelectedWindowContext context)
    {
        windowSelectorControl.CommitSelectionForCapture(context);
        selectedWindowContext = context;
        captureEngine.Start(context);
        captureSelectionRetryTimer.Stop();
        captureSelfCheckTimer.Stop();
        captureSelfCheckTimer.Start();
        LiveSyncTestLog.Write("WindowSelected", $"hwnd=0x{context.Hwnd:X} title={context.Title} bounds={context.Bounds} timestampMs={context.TimestampMs} bucket={context.TimeBucket}");
        statusText.Text = "已选择直播窗口并启动采集层 v2：" + context.Title;
        pulseVisualStatus.Text = "已接入";
        pulseVisualStatus.ForeColor = Green;
        PushCoachUiState();
    }

    /// <summary>
    /// Does nothing while a window is selected. Otherwise it selects the best candidate only if the
    /// selector judges it a likely live window, and logs the best title and score when it is not.
    /// </summary>
    private void TryAutoSelectWindow()
    {
        if (selectedWindowContext is not null)
        {
            return;
        }

        try
        {
            var candidate = windowSelector.DetectBestCandidateWindow();
            if (candidate is null || !windowSelector.IsLikelyLiveWindow(candidate))
            {
                LiveSyncTestLog.Write("WindowAutoSelect", candidate is null
                    ? "status=no-candidate"
                    : $"status=no-live-candidate best={LiveSyncTestLog.Clean(candidate.Title)} score={windowSelector.ScoreWindow(candidate)}");
                return;
            }

            var context = windowSelector.SelectWindow(candidate);
            ApplySelectedWindow(context);
            LiveSyncTestLog.Write("WindowAutoSelect", $"status=selected hwnd=0x{context.Hwnd:X} title={context.Title}");
        }
        catch (Exception ex)
        {
            LiveSyncTestLog.Write("WindowAutoSelectError", ex.Message);
        }
    }

    /// <summary>
    /// Stops capture and clears the context at once, so TryAutoSelectWindow's null check lets a new
    /// selection through. The retry timer and the label changes are posted to the UI thread, and
    /// skipped once the form is disposed.
    /// </summary>
    private void HandleSelectedWindowInvalidated()
    {
        captureEngine.Stop();
        captureSelfCheckTimer.Stop();
        selectedWindowContext = null;

        if (IsDisposed)
        {
            return;
        }

        BeginInvoke(new Action(() =>
        {
            captureSelectionRetryTimer.Start();
            // Written after the context is cleared, so the health file reports hasWindow=false.
            WriteRuntimeHealth();
            statusText.Text = "直播窗口已失效，采集已暂停，等待重新选择。";
            pulseVisualStatus.Text = "窗口失效";
            pulseVisualStatus.ForeColor = Orange;
            PushCoachUiState();
        }));
    }

    /// <summary>
    /// Records the latest capture readings for the health file, feeds the trackers, and reads the
    /// scene snapshot at the frame's own timestamp without observing a new sample. The label logic
    /// then ranks states: dark, then frozen, then PK, then link mic, then normal.
    /// </summary>
    private void HandleHeartbeat(HeartbeatFrame frame)
    {
        Interlocked.Exchange(ref lastCaptureHeartbeatAtMs, frame.TimestampMs);
        lastCaptureBrightness = frame.Brightness;
        lastCaptureMotion = frame.MotionLevel;
        lastCaptureFrozen = frame.IsFrozen;
        lastCaptureQuality = frame.CaptureQuality;
        contentFlowTracker.ObserveHeartbeat(frame);
        coachEvidenceWindow.ObserveHeartbeat(frame);
        var realtimeScene = realtimeSceneTracker.GetSnapshot(frame.TimestampMs);
        LiveSyncTestLog.Write("CaptureHeartbeat", $"source={frame.Source} timestampMs={frame.TimestampMs} bucket={frame.TimeBucket} hwnd=0x{frame.Hwnd:X} motion={frame.MotionLevel:F4} brightness={frame.Brightness:F4} frozen={frame.IsFrozen} quality={frame.CaptureQuality}");
        RunOnUiThread(() =>
        {
            heartbeatValue.Text = $"{frame.TimestampMs} / bucket {frame.TimeBucket}";
            motionValue.Text = frame.MotionLevel.ToString("F3");
            brightnessValue.Text = frame.Brightness.ToString("F3");
            // Brightness at or below 0.005 counts as dark. The counter is changed only inside this
            // UI-thread callback. For example, four dark heartbeats log once at count 3; a fifth
            // bright one logs "recovered count=4" and resets the counter to 0.
            if (frame.Brightness <= 0.005)
            {
                consecutiveDarkHeartbeats++;
                frozenValue.Text = "疑似黑屏";
                frozenValue.ForeColor = Orange;
                pulseVisualStatus.Text = "疑似黑屏";
                pulseVisualStatus.ForeColor = Orange;
                if (consecutiveDarkHeartbeats == 3 || consecutiveDarkHeartbeats == 10)
                {
                    LiveSyncTestLog.Write("CaptureHealth", $"status=dark_frame_count count={consecutiveDarkHeartbeats} timestampMs={frame.TimestampMs}");
                }
            }
            else
            {
                if (consecutiveDarkHeartbeats > 0)
                {
                    LiveSyncTestLog.Write("CaptureHealth", $"status=dark_frame_recovered count={consecutiveDarkHeartbeats} timestampMs={frame.TimestampMs} brightness={frame.Brightness:F4}");
                }
                consecutiveDarkHeartbeats = 0;
                frozenValue.Text = frame.IsFrozen ? "画面静止" : "正常 / " + frame.CaptureQuality;
                frozenValue.ForeColor = frame.IsFrozen ? Orange : Green;
                pulseVisualStatus.Text = frame.IsFrozen ? "画面静止" : realtimeScene.IsPkActive ? "PK/四人连麦中" : realtimeScene.IsLinkMicActive ? "连麦中" : "正常";
                pulseVisualStatus.ForeColor = frame.IsFrozen ? Orange : realtimeScene.IsPkActive ? Gold : realtimeScene.IsLinkMicActive ? Accent2 : Green;
            }
            PushCoachUiState();
        });
    }

    private void HandleEventCapture(CaptureFrame frame)
    {
        // Shares lastImageCaptureAtMs with archive captures; either kind of image frame advances
        // it.
        Interlocked.Exchange(ref lastImageCaptureAtMs, frame.TimestampMs);
        LiveSyncTestLog.Write("CaptureEvent", $"source={frame.Source} timestampMs={frame.TimestampMs} bucket={frame.TimeBucket} hwnd=0x{frame.Hwnd:X} reason={frame.TriggerReason} jpegBytes={frame.ImageBytes.Length}");
        RunOnUiThread(() =>
        {
            // KB uses integer division, so 150000 bytes shows as 146 KB.
            eventCaptureValue.Text = $"{frame.TriggerReason} / {frame.ImageBytes.Length / 1024} KB / {frame.TimestampMs}";
            eventCaptureValue.ForeColor = Orange;
            PushCoachUiState();
        });
    }

    /// <summary>
    /// Unlike heartbeats, archive frames are observed by the scene tracker and the local vision
    /// service, so they are what changes the realtime scene.
    /// </summary>
    private void HandleArchiveCapture(CaptureFrame frame)
    {
        Interlocked.Exchange(ref lastImageCaptureAtMs, frame.TimestampMs);
        var realtimeScene = realtimeSceneTracker.Observe(frame);
        localVisionSemanticService.Observe(frame);
        LiveSyncTestLog.Write("CaptureArchive", $"source={frame.Source} timestampMs={frame.TimestampMs} bucket={frame.TimeBucket} hwnd=0x{frame.Hwnd:X} reason={frame.TriggerReason} offset={frame.WindowOffsetSeconds} jpegBytes={frame.ImageBytes.Length} compression={frame.CompressionStatus}");
        LiveSyncTestLog.Write("RealtimeScene", $"label={LiveSyncTestLog.Clean(realtimeScene.Label)} linkMic={realtimeScene.IsLinkMicActive} pk={realtimeScene.IsPkActive} samples={realtimeScene.SampleCount} confidence={realtimeScene.Confidence:F3} reason={LiveSyncTestLog.Clean(realtimeScene.Reason)}");
        RunOnUiThread(() =>
        {
            archiveCaptureValue.Text = $"{frame.ImageBytes.Length / 1024} KB / {frame.TimestampMs}";
            archiveCaptureValue.ForeColor = Green;
            ClearStaleMultiHostAdviceForSoloScene(realtimeScene);
            // For a solo or unknown scene the status label is left as the heartbeat handler set
            // it.
            if (realtimeScene.IsPkActive || realtimeScene.IsLinkMicActive)
            {
                pulseVisualStatus.Text = realtimeScene.Label;
                pulseVisualStatus.ForeColor = realtimeScene.IsPkActive ? Gold : Accent2;
            }
            PushCoachUiState();
        });
    }

    /// <summary>
    /// Applies the solo-scene test to analyzer output. It returns false when the tracker has no
    /// samples or link mic is active; otherwise it returns true if any text field mentions "PK"
    /// (any case) or 连麦.
    /// </summary>
    private static bool ShouldDiscardMultiHostAdviceForSoloScene(FastCoachAnalyzeStats stats, RealtimeSceneSnapshot realtimeScene)
    {
        if (realtimeScene.SampleCount == 0 || realtimeScene.IsLinkMicActive)
        {
            return false;
        }

        var text = string.Join(" ", stats.LiveRoomDiagnosis, stats.WhyItMatters, stats.NextMove, stats.TeleprompterLine, stats.LatestAdvice);
        return text.Contains("PK", StringComparison.OrdinalIgnoreCase) || text.Contains("连麦", StringComparison.Ordinal);
    }

    private void ClearStaleMultiHostAdviceForSoloScene(RealtimeSceneSnapshot realtimeScene)
    {
        // No samples means no scene evidence yet, so advice is kept.
        if (realtimeScene.SampleCount == 0 || realtimeScene.IsLinkMicActive)
        {
            return;
        }

        var displayedText = string.Join(" ",
            adviceDiagnosisText,
            adviceWhyItMattersText,
            adviceNextMoveText,
            adviceTeleprompterLineText,
            suggestion.Text);
        if (!displayedText.Contains("PK", StringComparison.OrdinalIgnoreCase)
            && !displayedText.Contains("连麦", StringComparison.Ordinal))
        {
            return;
        }

        // Resets the session advice along with the displayed fields, so a later relay does not
        // resend the multi-host advice. momentumPraiseText is not cleared.
        session.ResetAdvice("realtime_scene_returned_solo");
        adviceDiagnosisText = "";
        adviceWhyItMattersText = "";
        adviceNextMoveText = "";
        adviceTeleprompterLineText = "";
        suggestion.Text = "等待下一条 AI 建议。";
        overlay.ClearAdvice();
        LiveSyncTestLog.Write("AdviceCleared", "reason=scene_returned_solo scene=" + LiveSyncTestLog.Clean(realtimeScene.Reason));
    }

    /// <summary>
    /// Shows the stored image path, or a timeline-updated note for records without an image, and
    /// refreshes the preview only when an image was written.
    /// </summary>
    private void HandleStorageRecordWritten(CaptureStorageRecord record)
    {
        RunOnUiThread(() =>
        {
            storageValue.Text = string.IsNullOrWhiteSpace(record.ImagePath)
                ? captureStorage.RootDirectory + " / timeline 已更新"
                : captureStorage.RootDirectory + " / " + record.ImagePath;
            UpdateStorageStats();
            if (!string.IsNullOrWhiteSpace(record.ImagePath))
            {
                UpdateLatestCapturePreview(Path.Combine(captureStorage.RootDirectory, record.ImagePath));
            }
            PushCoachUiState();
        });
    }

    private void UpdateStorageStats()
    {
        var stats = captureStorage.GetStats();
        // Timeline size uses integer division into KB.
        storageStatsValue.Text = $"总 {stats.TotalRecords} / 心跳 {stats.HeartbeatRecords} / 事件 {stats.EventCaptures} / 归档 {stats.ArchiveCaptures} / 待写 {stats.PendingCount} / timeline {stats.TimelineBytes / 1024} KB";
    }

    /// <summary>
    /// Writes a JSON status snapshot to runtime-health.json under the capture root. It writes a
    /// per-process temp file first and then moves it over the target, so a reader sees a whole file
    /// rather than a partial write. collectingOverride lets the caller report a collecting state
    /// other than the current field. Any failure is only logged.
    /// </summary>
    private void WriteRuntimeHealth(bool? collectingOverride = null)
    {
        try
        {
            Directory.CreateDirectory(captureStorage.RootDirectory);
            var healthPath = Path.Combine(captureStorage.RootDirectory, "runtime-health.json");
            var tempPath = healthPath + "." + Environment.ProcessId + ".tmp";
            var context = selectedWindowContext;
            // The scene snapshot is taken at the last image capture time. lastRealtimeSceneAt
            // reuses that time only when the tracker holds samples, and is 0 otherwise.
            var realtimeScene = realtimeSceneTracker.GetSnapshot(Interlocked.Read(ref lastImageCaptureAtMs));
            var snapshot = new
            {
                timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                pid = Environment.ProcessId,
                collecting = collectingOverride ?? collecting,
                paused,
                audioCollecting = audioCaptureService.IsStarted,
                dryMicrophoneCollecting = dryMicrophoneCaptureService.IsStarted,
                hasWindow = context is not null,
                windowTitle = context?.Title ?? "",
                hwnd = context is null ? "" : $"0x{context.Hwnd:X}",
                lastCaptureAt = Interlocked.Read(ref lastCaptureHeartbeatAtMs),
                lastImageCaptureAt = Interlocked.Read(ref lastImageCaptureAtMs),
                lastAudioSegmentAt = Interlocked.Read(ref lastAudioSegmentAtMs),
                brightness = lastCaptureBrightness,
                motion = lastCaptureMotion,
                frozen = lastCaptureFrozen,
                quality = lastCaptureQuality,
                lastRealtimeSceneAt = realtimeScene.SampleCount > 0 ? Interlocked.Read(ref lastImageCaptureAtMs) : 0L,
                realtimeScene = realtimeScene.Label,
                realtimeLinkMic = realtimeScene.IsLinkMicActive,
                realtimePk = realtimeScene.IsPkActive,
                realtimeConfidence = realtimeScene.Confidence,
                realtimeSamples = realtimeScene.SampleCount,
                lastFrame = lastCapturePath ?? ""
            };
            // UTF-8 without a byte-order mark.
            File.WriteAllText(tempPath, JsonSerializer.Serialize(snapshot), new System.Text.UTF8Encoding(false));
            File.Move(tempPath, healthPath, true);
        }
        catch (Exception ex)
        {
            LiveSyncTestLog.Write("RuntimeHealthWriteError", ex.Message);
        }
    }

    /// <summary>
    /// The Interlocked exchange lets only one refresh run at a time; a call made while another is
    /// running returns at once. Files are read on the thread pool and the result is applied on the
    /// UI thread. Errors are swallowed, and the finally block always releases the flag.
    /// </summary>
    private async Task RefreshAudioUiAsync()
    {
        if (Interlocked.Exchange(ref audioUiRefreshRunning, 1) != 0)
        {
            return;
        }

        try
        {
            var snapshot = await Task.Run(LoadAudioUiSnapshot);
            RunOnUiThread(() => ApplyAudioUiSnapshot(snapshot));
        }
        catch
        {
        }
        finally
        {
            Volatile.Write(ref audioUiRefreshRunning, 0);
        }
    }

    /// <summary>
    /// Parses every non-blank line of the segment file as JSON, case-insensitively. A read or parse
    /// error stops the loop but keeps the records parsed so far. The last line is taken as the
    /// latest segment.
    /// </summary>
    private AudioUiSnapshot LoadAudioUiSnapshot()
    {
        var nowAudioMs = TimeSyncEngine.GetAdjustedTimestampMs("audio");
        var recentRecords = new List<AudioSegmentRecord>();
        try
        {
            if (File.Exists(audioCaptureService.SegmentsPath))
            {
                foreach (var line in ReadSharedLines(audioCaptureService.SegmentsPath))
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    var item = JsonSerializer.Deserialize<AudioSegmentRecord>(line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (item is not null)
                    {
                        recentRecords.Add(item);
                    }
                }
            }
        }
        catch
        {
        }

        var latest = recentRecords.LastOrDefault();
        // Counts segments ending within 300000 ms of the audio-adjusted clock; with now at 1000000
        // the cutoff is 700000.
        var segments5m = recentRecords.Count(record => record.EndTimestampMs >= nowAudioMs - 5L * 60L * 1000L);
        var failures5m = CountRecentAudioFailures();
        var fullWavPath = latest is null ? "" : ResolveAudioWavPath(latest.WavPath);
        return new AudioUiSnapshot(latest, fullWavPath, segments5m, failures5m);
    }

    /// <summary>
    /// Scans the log in the working directory's logs folder. Lines split on tab into at most three
    /// parts: timestamp, event name and the rest. Only AudioCaptureFailure lines with a parseable
    /// timestamp inside the last five minutes of the system-adjusted clock are counted. On an
    /// error, the count reached so far is returned.
    /// </summary>
    private int CountRecentAudioFailures()
    {
        var logPath = Path.Combine(Environment.CurrentDirectory, "logs", "live-sync-test.log");
        var start = TimeSyncEngine.GetAdjustedTimestampMs("system") - 5L * 60L * 1000L;
        var count = 0;
        try
        {
            if (!File.Exists(logPath))
            {
                return 0;
            }

            foreach (var line in ReadSharedLines(logPath))
            {
                var parts = line.Split('\t', 3);
                if (parts.Length < 2)
                {
                    continue;
                }
                if (!string.Equals(parts[1], "AudioCaptureFailure", StringComparison.Ordinal))
                {
                    continue;
                }
                if (!long.TryParse(parts[0], out var timestamp) || timestamp < start)
                {
                    continue;
                }
                count++;
            }
        }
        catch
        {
        }
        return count;
    }

    /// <summary>
    /// Rooted paths are returned unchanged. Relative paths resolve against the parent of the audio
    /// directory, falling back to a captures folder under the app base. With an audio directory of
    /// C:\app\captures\audio, "audio/a.wav" becomes C:\app\captures\audio\a.wav.
    /// </summary>
    private string ResolveAudioWavPath(string wavPath)
    {
        if (Path.IsPathRooted(wavPath))
        {
            return wavPath;
        }
        return Path.GetFullPath(Path.Combine(Directory.GetParent(audioCaptureService.AudioDirectory)?.FullName
            ?? Path.Combine(AppContext.BaseDirectory, "captures"), wavPath.Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// With no segment yet, every field shows a waiting placeholder, the state reflects only
    /// collecting and paused, and playback is disabled.
    /// </summary>
    private void ApplyAudioUiSnapshot(AudioUiSnapshot snapshot)
    {
        var latest = snapshot.Latest;
        audioSourceValue.Text = latest?.Source ?? "speaker_loopback";
        audioSegments5mValue.Text = snapshot.Segments5m.ToString();
        audioFailures5mValue.Text = snapshot.Failures5m.ToString();
        if (latest is null)
        {
            audioStateValue.Text = collecting && !paused ? "正常" : "未启动";
            audioStateValue.ForeColor = collecting && !paused ? Green : Muted;
            pulseAudioStatus.Text = audioStateValue.Text;
            pulseAudioStatus.ForeColor = audioStateValue.ForeColor;
            audioTimestampValue.Text = "等待音频片段";
            audioWavPathValue.Text = "等待音频片段";
            audioDurationValue.Text = "等待音频片段";
            audioRmsValue.Text = "等待音频片段";
            audioPeakValue.Text = "等待音频片段";
            audioSilenceRatioValue.Text = "等待音频片段";
            audioClippingRatioValue.Text = "等待音频片段";
            audioQualityValue.Text = "等待音频片段";
            lastAudioWavPath = null;
            playLastAudioButton.Enabled = false;
            PushCoachUiState();
            return;
        }

        // Any recent failure outranks the segment's quality. An unrecognised quality shows normal
        // or not started depending on the collecting and paused flags.
        var state = snapshot.Failures5m > 0 ? "失败" : latest.CaptureQuality switch
        {
            "silence" => "静音",
            "low_volume" => "音量低",
            "clipping" => "爆音",
            _ => collecting && !paused ? "正常" : "未启动"
        };
        audioStateValue.Text = state;
        // Only normal is green and not started muted; every other state, including silence and low
        // volume, is orange.
        audioStateValue.ForeColor = state switch
        {
            "正常" => Green,
            "未启动" => Muted,
            "失败" or "爆音" => Orange,
            _ => Orange
        };
        pulseAudioStatus.Text = state;
        pulseAudioStatus.ForeColor = audioStateValue.ForeColor;
        audioTimestampValue.Text = $"{latest.StartTimestampMs} - {latest.EndTimestampMs}";
        audioWavPathValue.Text = string.IsNullOrWhiteSpace(snapshot.FullWavPath) ? latest.WavPath : snapshot.FullWavPath;
        audioDurationValue.Text = $"{latest.DurationMs} ms";
        audioRmsValue.Text = latest.RmsVolume.ToString("F6");
        audioPeakValue.Text = latest.PeakVolume.ToString("F6");
        audioSilenceRatioValue.Text = latest.SilenceRatio.ToString("F6");
        audioClippingRatioValue.Text = latest.ClippingRatio.ToString("F6");
        audioQualityValue.Text = latest.CaptureQuality;
        lastAudioWavPath = snapshot.FullWavPath;
        // Enabled only if the file exists at refresh time; PlayLastAudioSegment checks again in
        // case it has since gone.
        playLastAudioButton.Enabled = !string.IsNullOrWhiteSpace(lastAudioWavPath) && File.Exists(lastAudioWavPath);
        PushCoachUiState();
    }

    /// <summary>
    /// Creates the folder first so the shell has a directory to open; failures appear in the status
    /// bar rather than being thrown.
    /// </summary>
    private void OpenCapturesFolder()
    {
        try
        {
            Directory.CreateDirectory(captureStorage.RootDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = captureStorage.RootDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            statusText.Text = "无法打开采集目录：" + ex.Message;
        }
    }

    /// <summary>
    /// Same as OpenCapturesFolder but for the audio directory.
    /// </summary>
    private void OpenAudioFolder()
    {
        try
        {
            Directory.CreateDirectory(audioCaptureService.AudioDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = audioCaptureService.AudioDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            statusText.Text = "无法打开音频目录：" + ex.Message;
        }
    }

    /// <summary>
    /// Opens the last segment with the shell's default handler for the file, after checking that
    /// the path is set and the file still exists.
    /// </summary>
    private void PlayLastAudioSegment()
    {
        if (string.IsNullOrWhiteSpace(lastAudioWavPath) || !File.Exists(lastAudioWavPath))
        {
            statusText.Text = "还没有可播放的最近音频片段。";
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = lastAudioWavPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            statusText.Text = "无法播放最近音频片段：" + ex.Message;
        }
    }
}
