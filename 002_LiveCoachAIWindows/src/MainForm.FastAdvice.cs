/*
 * Runs one pass of the fast advice pipeline for the live session. When collecting and not paused,
 * it scores the current frame through a chain of local gates and trackers, and, if the combined
 * decision triggers, asks the fast coach analyzer for advice and publishes it to the session as an
 * overlay reminder. Two integer flags act as single-flight locks: fastDetectionRunning covers gate
 * evaluation and fastAdviceRunning covers the AI request, so a later pass can detect a new event
 * while a request is still in flight and may cancel it. The analyzer can deliver a partial main
 * line through a callback, which is published at once and commits the cooldown. The finished
 * response then either updates that reminder or, if nothing was shown yet, passes freshness, turn
 * and scene checks before being published. The fields activeFastAdviceDecision and
 * fastAdviceCancellation describe the running request and are cleared by the request that owns
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Wave;

namespace LiveCoachAI.Windows;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Produces no return value; its results are log entries, alert updates, evidence records and
    /// published advice. Every exit after a flag is taken goes through a finally that releases that
    /// flag.
    /// </summary>
    private async Task RefreshAdvanceAdviceIfReadyAsync()
    {
        // Nothing is observed or evaluated while collection is stopped or paused.
        if (!collecting || paused)
        {
            return;
        }

        // Room metrics reach the analyzer before the detection lock is checked, so they are
        // recorded even on passes that are skipped as duplicates.
        fastCoachAnalyzer.ObserveRoomMetrics(session.CurrentFrame);
        // Read once so every trace decision in this pass follows the same setting, even if the
        // mode changes while the pass awaits.
        var traceEnabled = DiagnosticMode.IsEnabled;

        // These four are filled inside the detection block but declared out here, because the AI
        // call after the detection lock is released still needs them.
        ContentFlowSnapshot? gateSnapshot = null;
        AnchorSemanticSnapshot? gateSemanticSnapshot = null;
        EmotionalCoachingContext? emotionalContext = null;
        IReadOnlyList<RecentReminderReference> effectRecentReminders = [];
        // Exchange writes 1 and returns the previous value. A returned 1 means another pass is
        // still inside the gate block, so this pass leaves without touching the flag; the other
        // pass's finally resets it.
        if (Interlocked.Exchange(ref fastDetectionRunning, 1) == 1)
        {
            LiveSyncTestLog.Write("FastAdviceDetectionSkipped", "reason=previous_detection_still_running");
            if (traceEnabled)
            {
                DiagnosticMode.Trace(
                    captureStorage.RootDirectory,
                    "gate",
                    "single_flight_skip",
                    new { reason = "previous_detection_still_running" });
            }
            return;
        }

        // Declared before the try so they stay in scope after it. Every path through the try
        // either assigns both or returns, so they are definitely assigned when the request stage
        // begins.
        HighValueSceneGateDecision gateDecision;
        RoomEnvironmentInsight roomEnvironment;
        try
        {
            // All gate snapshots are taken at the same frame timestamp, so every gate judges one
            // consistent moment.
            var gateContent = contentFlowTracker.GetSnapshot(session.CurrentFrame.TimestampMs);
            var gateRealtime = realtimeSceneTracker.GetSnapshot(session.CurrentFrame.TimestampMs);
            var gateSemantic = contentFlowTracker.GetAnchorSemanticSnapshot(session.CurrentFrame.TimestampMs);
            gateSnapshot = gateContent;
            gateSemanticSnapshot = gateSemantic;
            var gateTopicMemory = contentFlowTracker.GetAnchorTopicMemorySnapshot(session.CurrentFrame.TimestampMs);
            var rawGateDecision = highValueSceneGate.Evaluate(
                session.CurrentFrame,
                session.CurrentAdvice,
                gateContent,
                gateRealtime,
                gateSemantic,
                gateTopicMemory);
            // Fetched once and reused by the opportunity gate, the readiness tracker and the AI
            // call, so all three judge against the same reminder history.
            effectRecentReminders = reminderExecutionTracker.GetRecent(session.CurrentFrame.TimestampMs);
            var opportunityAssessment = reminderOpportunityValueGate.Evaluate(
                rawGateDecision,
                session.CurrentFrame,
                gateContent,
                gateRealtime,
                gateSemantic,
                effectRecentReminders);
            // The scene gate's verdict is narrowed by the opportunity gate. For example, raw
            // ShouldTrigger true with ShouldIntervene false gives ShouldTrigger false and a Reason
            // of "incremental_value_suppressed:" plus the opportunity reason. When the raw gate
            // did not trigger, its own reason is kept whatever the opportunity gate said.
            gateDecision = rawGateDecision with
            {
                ShouldTrigger = rawGateDecision.ShouldTrigger && opportunityAssessment.ShouldIntervene,
                Reason = rawGateDecision.ShouldTrigger && !opportunityAssessment.ShouldIntervene
                    ? "incremental_value_suppressed:" + opportunityAssessment.Reason
                    : rawGateDecision.Reason,
                OpportunityAssessment = opportunityAssessment
            };
            LiveSyncTestLog.Write(
                "ReminderOpportunityValueGate",
                $"type={LiveSyncTestLog.Clean(rawGateDecision.TriggerType)} " +
                $"sceneShould={rawGateDecision.ShouldTrigger} intervene={opportunityAssessment.ShouldIntervene} " +
                $"score={opportunityAssessment.IncrementalValueScore}/{opportunityAssessment.RequiredThreshold} " +
                $"kind={LiveSyncTestLog.Clean(opportunityAssessment.OpportunityKind)} " +
                $"reason={LiveSyncTestLog.Clean(opportunityAssessment.Reason)} " +
                $"cue={LiveSyncTestLog.Clean(opportunityAssessment.DisplayCue)}");
            // Records the last eight comments, the raw scene verdict and the final verdict side by
            // side, so suppression by the opportunity gate can be seen in the evidence.
            reminderShadowEvidence.Write(
                "opportunity_evaluated",
                new
                {
                    session.CurrentFrame.TimestampMs,
                    session.CurrentFrame.LiveStatus,
                    session.CurrentFrame.ViewerCount,
                    recentComments = session.CurrentFrame.CommentList.TakeLast(8).ToArray(),
                    rawScene = new
                    {
                        rawGateDecision.ShouldTrigger,
                        rawGateDecision.TriggerType,
                        rawGateDecision.Score,
                        rawGateDecision.Reason,
                        rawGateDecision.CooldownKey,
                        rawGateDecision.TargetName,
                        rawGateDecision.TargetText
                    },
                    opportunityAssessment,
                    finalShouldTrigger = gateDecision.ShouldTrigger
                });

            // The emotional chain runs in a fixed order: evidence window, then anchor state, then
            // emotional opportunity, then readiness, then plan. Each stage consumes the results
            // before it, and the whole chain is bundled into one context that is passed to the AI
            // call.
            var evidenceSnapshot = coachEvidenceWindow.GetSnapshot(session.CurrentFrame.TimestampMs);
            var anchorState = anchorStateTracker.Evaluate(
                evidenceSnapshot,
                gateContent,
                gateSemantic,
                gateRealtime);
            // Uses the combined gateDecision, so an opportunity-suppressed trigger already counts
            // as not triggering here.
            var emotionalOpportunity = emotionalValueOpportunityTracker.Evaluate(
                gateDecision,
                session.CurrentFrame);
            var coachReadiness = coachReadinessTracker.Evaluate(
                anchorState,
                emotionalOpportunity,
                gateRealtime,
                gateSemantic,
                effectRecentReminders);
            var emotionalCoachPlan = coachInterventionPlanner.Build(
                gateDecision,
                anchorState,
                emotionalOpportunity,
                coachReadiness);
            emotionalContext = new EmotionalCoachingContext(
                evidenceSnapshot,
                anchorState,
                emotionalOpportunity,
                coachReadiness,
                emotionalCoachPlan);
            // The shadow log is written only while the room is live, and then either on a trigger
            // or, for non-triggering frames, at most once per FastAdviceDirectionsAfterMainMaxMs
            // of frame time. For example, with the last trace at frame 10,000 ms, a quiet frame is
            // logged again only once TimestampMs reaches 10,000 plus that limit.
            if (IsLiveStatusActive(session.CurrentFrame.LiveStatus) &&
                (gateDecision.ShouldTrigger ||
                 session.CurrentFrame.TimestampMs - lastEmotionalCoachShadowTraceMs >= FastAdviceDirectionsAfterMainMaxMs))
            {
                // Set before writing, so the next quiet frame measures its interval from this
                // frame's timestamp.
                lastEmotionalCoachShadowTraceMs = session.CurrentFrame.TimestampMs;
                LiveSyncTestLog.Write(
                    "EmotionalCoachShadow",
                    $"trigger={LiveSyncTestLog.Clean(gateDecision.TriggerType)} " +
                    $"state={LiveSyncTestLog.Clean(anchorState.ToPromptSummary())} " +
                    $"opportunity={LiveSyncTestLog.Clean(emotionalOpportunity.ValueType)} " +
                    $"readiness={LiveSyncTestLog.Clean(coachReadiness.Timing)} " +
                    $"dose={LiveSyncTestLog.Clean(coachReadiness.ReminderDose)} " +
                    $"confidence={emotionalCoachPlan.Confidence:0.000} " +
                    $"influence={emotionalCoachPlan.ShouldInfluencePrompt}");
                if (traceEnabled)
                {
                    DiagnosticMode.Trace(
                        captureStorage.RootDirectory,
                        "emotional_coach",
                        "shadow_snapshot",
                        new
                        {
                            gate = CreateDiagnosticGateTrace(gateDecision),
                            evidenceSnapshot,
                            anchorState,
                            emotionalOpportunity,
                            coachReadiness,
                            emotionalCoachPlan
                        });
                }
            }
            // Despite its "Raw" name, this log records the decision after the opportunity gate has
            // been merged in.
            LiveSyncTestLog.Write(
                "FastAdviceGateRaw",
                $"type={LiveSyncTestLog.Clean(gateDecision.TriggerType)} should={gateDecision.ShouldTrigger} score={gateDecision.Score} " +
                $"reason={LiveSyncTestLog.Clean(gateDecision.Reason)} key={LiveSyncTestLog.Clean(gateDecision.CooldownKey)}");
            if (traceEnabled)
            {
                DiagnosticMode.Trace(
                    captureStorage.RootDirectory,
                    "gate",
                    "raw_decision",
                    new
                    {
                        gate = CreateDiagnosticGateTrace(gateDecision),
                        opportunity = opportunityAssessment,
                        frame = CreateDiagnosticFrameTrace(session.CurrentFrame),
                        content = gateContent,
                        realtime = gateRealtime
                    });
            }

            // The room environment is analysed against the final decision and later passed to the
            // analyzer as context.
            roomEnvironment = roomEnvironmentTracker.Analyze(session.CurrentFrame, gateDecision);
            LiveSyncTestLog.Write(
                "RoomPainModifier",
                roomEnvironment.ToLogText());
            if (traceEnabled)
            {
                DiagnosticMode.Trace(
                    captureStorage.RootDirectory,
                    "gate",
                    "pain_modifier",
                    new
                    {
                        gate = CreateDiagnosticGateTrace(gateDecision),
                        modifier = new
                        {
                            modifierMode = roomEnvironment.ModifierMode,
                            secondaryGoal = roomEnvironment.SecondaryGoal,
                            relevance = roomEnvironment.Relevance,
                            severity = roomEnvironment.Severity,
                            trace = roomEnvironment.ToLogText()
                        }
                    });
            }

            // Refreshes the alert with an empty status and the gate's realtime snapshot on every
            // evaluated pass, triggered or not. The later calls pass a status text and a null
            // snapshot instead.
            UpdateHighValueAlert(
                gateDecision,
                "",
                gateRealtime);
            // Returning from inside the try still runs the finally, so a skipped gate releases the
            // detection flag.
            if (!gateDecision.ShouldTrigger)
            {
                LiveSyncTestLog.Write(
                    "FastAdviceGateSkipped",
                    $"type={LiveSyncTestLog.Clean(gateDecision.TriggerType)} score={gateDecision.Score} " +
                    $"reason={LiveSyncTestLog.Clean(gateDecision.Reason)} key={LiveSyncTestLog.Clean(gateDecision.CooldownKey)}");
                if (traceEnabled)
                {
                    DiagnosticMode.Trace(
                        captureStorage.RootDirectory,
                        "gate",
                        "skipped_by_gate",
                        new
                        {
                            gate = CreateDiagnosticGateTrace(gateDecision),
                            frame = CreateDiagnosticFrameTrace(session.CurrentFrame)
                        });
                }
                return;
            }
        }
        catch (Exception ex)
        {
            // Any failure in the gate chain abandons this pass after logging. The finally still
            // clears the detection flag, so the next frame can be evaluated.
            LiveSyncTestLog.Write("FastDetectionError", LiveSyncTestLog.Clean(ex.Message));
            if (traceEnabled)
            {
                DiagnosticMode.Trace(captureStorage.RootDirectory, "gate", "error", new { error = ex.Message });
            }
            return;
        }
        finally
        {
            // Released before the AI request starts. That lets later passes evaluate new frames
            // while a request is running, which is how they reach the preemption check below.
            Interlocked.Exchange(ref fastDetectionRunning, 0);
        }

        // Second single-flight lock. Only one AI request runs at a time, and a pass that finds one
        // running decides between preempting it and skipping.
        if (Interlocked.Exchange(ref fastAdviceRunning, 1) == 1)
        {
            // The running request clears this field in its finally before it releases the flag, so
            // the value can be null here. It is read once and accessed null-safely.
            var activeDecision = activeFastAdviceDecision;
            var preempt = ShouldPreemptFastAdvice(activeDecision, gateDecision);
            var reason = preempt ? "higher_priority_event" : "previous_request_still_running";
            LiveSyncTestLog.Write(
                preempt ? "FastAdviceRequestPreempted" : "FastAdviceRequestSkipped",
                $"reason={reason} " +
                $"activeType={LiveSyncTestLog.Clean(activeDecision?.TriggerType ?? "")} " +
                $"activeScore={activeDecision?.Score.ToString() ?? ""} " +
                $"newType={LiveSyncTestLog.Clean(gateDecision.TriggerType)} " +
                $"newScore={gateDecision.Score}");
            if (preempt)
            {
                // Cancels the running request's token; that request then ends through its
                // cancellation handler. This pass still returns without starting a request of its
                // own, so the new event is only requested by a later pass after the flag is free.
                fastAdviceCancellation?.Cancel();
                UpdateHighValueAlert(
                    gateDecision,
                    "更高价值事件出现，正在切换提醒",
                    null);
            }
            if (traceEnabled)
            {
                DiagnosticMode.Trace(
                    captureStorage.RootDirectory,
                    "ai",
                    "single_flight_skip",
                    new
                    {
                        reason,
                        activeDecision = activeDecision is null ? null : CreateDiagnosticGateTrace(activeDecision),
                        newDecision = CreateDiagnosticGateTrace(gateDecision)
                    });
            }
            if (!preempt)
            {
                // Without preemption, the local alert stays up with a status text while the
                // earlier request finishes.
                UpdateHighValueAlert(
                    gateDecision,
                    "本地预警持续，AI 正在处理上一条",
                    null);
            }
            return;
        }

        // requestCancellation is exposed through fastAdviceCancellation so other passes can
        // preempt this request. timingCancellation is linked to it and also cancels itself after
        // the decision's maximum age. Cancelling the request therefore cancels timing as well, but
        // a timeout does not mark requestCancellation itself.
        var requestCancellation = new CancellationTokenSource();
        using var timingCancellation = CancellationTokenSource.CreateLinkedTokenSource(requestCancellation.Token);
        timingCancellation.CancelAfter(GetFastAdviceMaxAgeMs(gateDecision));
        // Set only while this pass holds fastAdviceRunning, so no other request can overwrite
        // these fields while this one runs.
        fastAdviceCancellation = requestCancellation;
        activeFastAdviceDecision = gateDecision;
        try
        {
            LiveSyncTestLog.Write(
                "FastAdviceGateTriggered",
                $"type={LiveSyncTestLog.Clean(gateDecision.TriggerType)} score={gateDecision.Score} " +
                $"reason={LiveSyncTestLog.Clean(gateDecision.Reason)} key={LiveSyncTestLog.Clean(gateDecision.CooldownKey)}");
            UpdateHighValueAlert(
                gateDecision,
                "本地预警命中，AI 正在生成话术",
                null);
            // Start time on the adjusted advice clock. Response age, expiry and display delay are
            // all measured from it.
            var requestStartedMs = TimeSyncEngine.GetAdjustedTimestampMs("advice");
            var sourceFrameTimestamp = session.CurrentFrame.TimestampMs;
            // One reminder id per request. The partial and final publishes share it, so the
            // overlay can treat them as one reminder.
            var reminderId = Guid.NewGuid().ToString("N");
            // Uses the gate's event timestamp when it is positive and falls back to the request
            // start otherwise. For example, type "gift", key "u1" and event timestamp 0 with a
            // start of 123456 give "gift:u1:123456".
            var reminderEventId =
                $"{gateDecision.TriggerType}:{gateDecision.CooldownKey}:" +
                $"{(gateDecision.EventTimestampMs > 0 ? gateDecision.EventTimestampMs : requestStartedMs)}";
            var reminderTargetAudienceId = gateDecision.RelationshipAction?.IdentityKey ?? "";
            // Priority is whichever is higher of the trigger type's urgency and the gate score.
            // For example, urgency 60 and score 75 give 75.
            var reminderPriority = Math.Max(GetReminderUrgency(gateDecision.TriggerType), gateDecision.Score);
            // Uses the same maximum age as the timing cancellation, so the reminder expires at the
            // moment the request would time out.
            var reminderExpiresAtMs = requestStartedMs + GetFastAdviceMaxAgeMs(gateDecision);
            var reminderExpectsDirections = ReminderPresentationPolicy.ShouldExpectDirections(gateDecision.TriggerType);
            var traceDirectory = captureStorage.RootDirectory;

            // The AI input rebuild is optional. When it is skipped, the analyzer works only from
            // the snapshots passed to it below.
            if (ShouldRefreshAiInputsBeforeFastAdvice())
            {
                var inputStats = await BuildAiInputsForAnalysisAsync(traceDirectory, "fast");
                LiveSyncTestLog.Write(
                    "FastInputRefresh",
                    $"windows={inputStats.WindowTotal} analyzable={inputStats.AnalyzableWindowCount} " +
                    $"aiInputs={inputStats.AiInputCount} skipped={inputStats.SkippedWindowCount}");
                if (traceEnabled)
                {
                    DiagnosticMode.Trace(
                        traceDirectory,
                        "ai_input",
                        "build_refreshed",
                        new
                        {
                            inputStats.WindowTotal,
                            inputStats.AnalyzableWindowCount,
                            inputStats.AiInputCount,
                            inputStats.SkippedWindowCount,
                            inputStats.AiInputsPath
                        });
                }
            }
            else
            {
                LiveSyncTestLog.Write(
                    "FastInputRefreshSkipped",
                    "reason=direct_minimal_decision_card");
                if (traceEnabled)
                {
                    DiagnosticMode.Trace(
                        traceDirectory,
                        "ai_input",
                        "build_skipped",
                        new { reason = "direct_minimal_decision_card" });
                }
            }

            if (traceEnabled)
            {
                DiagnosticMode.Trace(
                    traceDirectory,
                    "ai",
                    "request_start",
                    new
                    {
                        requestStartedMs,
                        requestFrameTimestampMs = sourceFrameTimestamp,
                        gate = CreateDiagnosticGateTrace(gateDecision),
                        frame = CreateDiagnosticFrameTrace(session.CurrentFrame)
                    });
            }
            // These locals are written by the partial callback and read after the analysis
            // returns. They decide whether the finished response follows up a shown reminder or is
            // published fresh.
            var mainReminderPublished = false;
            var mainReminderRejectedForLatency = false;
            long mainReminderPublishedAtMs = 0;
            var publishedExpectsDirections = false;

            SignalFrame inputFrame;
            // In shadow mode the analyzer gets a copy of the frame tagged with SourceType
            // "ShadowComponent". The `with` expression leaves session.CurrentFrame itself
            // unchanged.
            if (reminderShadowMode)
            {
                inputFrame = session.CurrentFrame with { SourceType = "ShadowComponent" };
            }
            else
            {
                inputFrame = session.CurrentFrame;
            }
            // Takes a fresh realtime snapshot but reuses the gate's semantic and content
            // snapshots. It also takes the latest local vision readings and the partial callback,
            // plus both tokens, so it stops on either timeout or preemption.
            var aiJudgmentTask = fastCoachAnalyzer.AnalyzeLatestAsync(
                inputFrame,
                gateDecision,
                roomEnvironment,
                realtimeSceneTracker.GetSnapshot(session.CurrentFrame.TimestampMs),
                gateSemanticSnapshot,
                gateSnapshot,
                effectRecentReminders,
                emotionalContext,
                localVisionSemanticService.GetLatest(session.CurrentFrame.TimestampMs),
                localVisionSemanticService.GetLatestPkReadout(session.CurrentFrame.TimestampMs),
                async partial =>
                {
                    // A partial that IsFastAdvicePartialStillUsable rejects for this request's
                    // timing token and start time is dropped silently. The finished response is
                    // then handled as if no partial had arrived.
                    if (!IsFastAdvicePartialStillUsable(partial, timingCancellation.Token, requestStartedMs))
                    {
                        return;
                    }
                    var partialReminderText = partial.MessageToHost;
                    LiveSyncTestLog.Write(
                        "FastAdviceMainArrived",
                        $"adviceLength={partialReminderText.Length} direction=0 firstLineMs={partial.FirstLineLatencyMs}");
                    UpdateHighValueAlert(
                        gateDecision,
                        "\u4e3b\u63d0\u9192\u5df2\u663e\u793a",
                        null);
                    // Published as version 2. The single line fills the message, next-move and
                    // teleprompter fields, with part "main" when directions are still expected and
                    // "combined" otherwise; no directions are attached yet.
                    session.PublishExternalAdvice(
                        partialReminderText,
                        reminderShadowMode ? "FastCoachShadowPartial" : "FastCoachPartial",
                        partial.LiveRoomDiagnosis,
                        partial.WhyItMatters,
                        partialReminderText,
                        partialReminderText,
                        "",
                        gateDecision.TriggerType,
                        reminderId,
                        reminderEventId,
                        reminderTargetAudienceId,
                        reminderPriority,
                        reminderExpiresAtMs,
                        reminderExpectsDirections ? "main" : "combined",
                        2,
                        reminderExpectsDirections,
                        null);
                    // Records what was shown and when, so the follow-up below checks its deadline
                    // against this moment.
                    mainReminderPublished = true;
                    publishedExpectsDirections = reminderExpectsDirections;
                    mainReminderPublishedAtMs =
                        TimeSyncEngine.GetAdjustedTimestampMs("advice");
                    // The shown line counts as published whatever becomes of the full response.
                    highValueSceneGate.MarkGenerated(gateDecision, mainReminderPublishedAtMs);
                    // Shadow reminders are kept out of reminderExecutionTracker, whose recent
                    // entries feed the opportunity gate and readiness tracker above.
                    if (!reminderShadowMode)
                    {
                        reminderExecutionTracker.Register(
                            gateDecision.TriggerType,
                            partialReminderText,
                            mainReminderPublishedAtMs,
                            gateDecision.RelationshipAction?.TaskId ?? "",
                            gateDecision.RelationshipAction?.DisplayName ?? gateDecision.TargetName);
                    }
                    // Committed at the partial's publish time, so the cooldown starts when the
                    // host first saw the line.
                    highValueSceneGate.CommitCooldown(gateDecision, mainReminderPublishedAtMs);
                },
                timingCancellation.Token,
                requestCancellation.Token);

            // Returns once the main and auxiliary work finish, or throws if either token is
            // cancelled.
            var analysisStats = await aiJudgmentTask;
            LiveSyncTestLog.Write(
                "FastAnalysisRefresh",
                $"status={analysisStats.Status} input={analysisStats.LatestAdviceInputId} latencyMs={analysisStats.LatencyMs} tokens={analysisStats.TotalTokens?.ToString() ?? ""} error={LiveSyncTestLog.Clean(analysisStats.Error)}");
            if (traceEnabled)
            {
                DiagnosticMode.Trace(
                    traceDirectory,
                    "ai",
                    "response_stats",
                    new
                    {
                        analysisStats.Status,
                        analysisStats.LatestAdviceInputId,
                        analysisStats.LatencyMs,
                        analysisStats.PromptTokens,
                        analysisStats.CompletionTokens,
                        analysisStats.TotalTokens,
                        analysisStats.Error,
                        analysisStats.LiveRoomDiagnosis,
                        analysisStats.WhyItMatters,
                        analysisStats.NextMove,
                        analysisStats.TeleprompterLine,
                        analysisStats.LatestAdvice,
                        analysisStats.MainStatus,
                        analysisStats.MainError,
                        analysisStats.MainElapsedMs,
                        analysisStats.AuxiliaryStatus,
                        analysisStats.AuxiliaryError,
                        analysisStats.AuxiliaryElapsedMs,
                        analysisStats.MainArrivalMs,
                        analysisStats.DirectionArrivalMs,
                        analysisStats.ReminderTotalAgeMs,
                        analysisStats.StaleResultDiscarded,
                        analysisStats.OverlayFullyDisplayed
                    });
            }

            if (mainReminderRejectedForLatency)
            {
                UpdateHighValueAlert(
                    gateDecision,
                    "AI 主提醒超过显示时限，已丢弃旧建议",
                    null);
                return;
            }

            // Blank advice ends the request with no further publish or alert, even when a partial
            // line was already shown.
            if (!string.IsNullOrWhiteSpace(analysisStats.LatestAdvice))
            {
                var adviceAfterMs = TimeSyncEngine.GetAdjustedTimestampMs("advice");
                // Age is clamped at zero against an adjusted clock that reads earlier than the
                // start. Drift measures how far the session frame has moved since the request
                // began.
                var responseAgeMs = Math.Max(0, adviceAfterMs - requestStartedMs);
                var frameDriftMs = Math.Abs(session.CurrentFrame.TimestampMs - sourceFrameTimestamp);

                // Follow-up path: the main line is already on screen, so failures here only stop
                // the update and never withdraw the shown line.
                if (mainReminderPublished)
                {
                    // A preempted request throws here. The cancellation handler below logs it and
                    // nothing more is published.
                    if (requestCancellation.Token.IsCancellationRequested)
                    {
                        requestCancellation.Token.ThrowIfCancellationRequested();
                    }
                    // When directions were expected but the auxiliary part did not report
                    // "success", case-insensitively, the shown main line is left as it is.
                    if (publishedExpectsDirections &&
                        !string.Equals(
                            analysisStats.AuxiliaryStatus,
                            "success",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        LiveSyncTestLog.Write(
                            "FastAdviceDirectionsUnavailable",
                            $"mainStatus={analysisStats.MainStatus} " +
                            $"auxiliaryStatus={analysisStats.AuxiliaryStatus} " +
                            $"error={LiveSyncTestLog.Clean(analysisStats.AuxiliaryError)}");
                        UpdateHighValueAlert(
                            gateDecision,
                            "主提醒已显示，补充方向未完成",
                            null);
                        return;
                    }
                    // Delay is counted from the main publish when one was recorded, else from the
                    // request start. For example, published at 5,000 and finished at 6,200 gives
                    // 1,200 ms, which is compared with FastAdviceDirectionsAfterMainMaxMs.
                    var displayMs = mainReminderPublishedAtMs > 0
                        ? Math.Max(0, adviceAfterMs - mainReminderPublishedAtMs)
                        : responseAgeMs;
                    if (displayMs > FastAdviceDirectionsAfterMainMaxMs)
                    {
                        LiveSyncTestLog.Write(
                            "FastAdviceDetailsDiscarded",
                            $"reason=directions_after_main_deadline delayMs={displayMs} " +
                            $"deadlineMs={FastAdviceDirectionsAfterMainMaxMs}");
                        UpdateHighValueAlert(
                            gateDecision,
                            "\u4e3b\u63d0\u9192\u5df2\u663e\u793a\uff0c\u8865\u5145\u65b9\u5411\u8d85\u8fc7\u65f6\u9650\u672a\u5408\u5e76",
                            null);
                        return;
                    }
                    // The same staleness rule as the fresh-publish path, applied to the
                    // supplementary details.
                    if (ShouldDiscardFastAdviceResponse(
                        responseAgeMs,
                        frameDriftMs,
                        session.CurrentFrame,
                        gateDecision))
                    {
                        LiveSyncTestLog.Write(
                            "FastAdviceDetailsDiscarded",
                            $"reason=stale_auxiliary responseAgeMs={responseAgeMs} frameDriftMs={frameDriftMs} input={analysisStats.LatestAdviceInputId}");
                        UpdateHighValueAlert(
                            gateDecision,
                            "\u4e3b\u63d0\u9192\u5df2\u663e\u793a\uff0c\u8865\u5145\u8bf4\u660e\u5df2\u8fc7\u671f",
                            null);
                        return;
                    }

                    // A fresh scene snapshot, because the room may have changed during the AI
                    // call. The two checks below drop details that no longer fit it.
                    var completedRealtime = realtimeSceneTracker.GetSnapshot(session.CurrentFrame.TimestampMs);
                    if (ShouldDiscardForCurrentSpecialHighLoad(
                            gateDecision,
                            completedRealtime))
                    {
                        LiveSyncTestLog.Write(
                            "FastAdviceDetailsDiscarded",
                            $"reason=room_entered_special_high input={analysisStats.LatestAdviceInputId}");
                        return;
                    }
                    if (ShouldDiscardMultiHostAdviceForSoloScene(analysisStats, completedRealtime))
                    {
                        LiveSyncTestLog.Write(
                            "FastAdviceDetailsDiscarded",
                            $"reason=scene_returned_solo input={analysisStats.LatestAdviceInputId}");
                        return;
                    }

                    // Directions travel only when they were expected and normalisation leaves at
                    // least one. Otherwise the update is sent as part "metadata" with no direction
                    // list.
                    var reminderDirectionPayloadsForOverlay =
                        ReminderPresentationPolicy.NormalizeDirections(analysisStats.Directions);
                    var hasCompleteDirectionsForOverlay =
                        publishedExpectsDirections && reminderDirectionPayloadsForOverlay.Count > 0;
                    // Reminder version 2 marks this as a follow-up to the partial with the same reminderId.
                    // The overlay updates that reminder instead of adding a new one.
                    session.PublishExternalAdvice(
                        analysisStats.LatestAdvice,
                        reminderShadowMode ? "FastCoachShadow" : "FastCoach",
                        analysisStats.LiveRoomDiagnosis,
                        analysisStats.WhyItMatters,
                        analysisStats.NextMove,
                        analysisStats.TeleprompterLine,
                        "",
                        gateDecision.TriggerType,
                        reminderId,
                        reminderEventId,
                        reminderTargetAudienceId,
                        reminderPriority,
                        reminderExpiresAtMs,
                        hasCompleteDirectionsForOverlay ? "directions" : "metadata",
                        2,
                        publishedExpectsDirections,
                        hasCompleteDirectionsForOverlay ? reminderDirectionPayloadsForOverlay : null);
                    // Evidence is written in shadow and live mode alike; pushedToHost records
                    // which of the two applied.
                    reminderShadowEvidence.Write(
                        "final_ready",
                        new
                        {
                            gateDecision.TriggerType,
                            analysisStats.TeleprompterLine,
                            directions = reminderDirectionPayloadsForOverlay,
                            analysisStats.Status,
                            analysisStats.MainStatus,
                            analysisStats.AuxiliaryStatus,
                            analysisStats.MainElapsedMs,
                            analysisStats.AuxiliaryElapsedMs,
                            analysisStats.ReminderTotalAgeMs,
                            pushedToHost = !reminderShadowMode
                        });
                    UpdateHighValueAlert(
                        gateDecision,
                        reminderShadowMode ? "影子主提醒和方向已记录，未推送主播" : "主提醒和说明均已更新",
                        null);
                    var finalLogName = reminderShadowMode ? "FastAdviceShadowDetailsRecorded" : "FastAdviceDetailsUpdated";
                    LiveSyncTestLog.Write(
                        finalLogName,
                        $"inputId={analysisStats.LatestAdviceInputId} totalLatencyMs={analysisStats.LatencyMs} firstLineLatencyMs={analysisStats.FirstLineLatencyMs}");
                    return;
                }

                // Fresh-publish path: nothing was shown yet, so a response older than the main
                // display deadline is dropped before any other check.
                if (responseAgeMs > FastAdviceMainDisplayDeadlineMs)
                {
                    LiveSyncTestLog.Write(
                        "FastAdviceDiscarded",
                        $"reason=main_display_deadline responseAgeMs={responseAgeMs} deadlineMs={FastAdviceMainDisplayDeadlineMs}");
                    UpdateHighValueAlert(
                        gateDecision,
                        "AI 返回超过显示时限，已丢弃旧建议",
                        null);
                    return;
                }

                // First staleness check, done with the age and drift measured right after the
                // response arrived.
                if (ShouldDiscardFastAdviceResponse(
                    responseAgeMs,
                    frameDriftMs,
                    session.CurrentFrame,
                    gateDecision))
                {
                    LiveSyncTestLog.Write(
                        "FastAdviceDiscarded",
                        $"reason=stale_response responseAgeMs={responseAgeMs} frameDriftMs={frameDriftMs} input={analysisStats.LatestAdviceInputId} advice={LiveSyncTestLog.Clean(analysisStats.LatestAdvice)}");
                    UpdateHighValueAlert(
                        gateDecision,
                        "AI 返回过慢，已丢弃旧建议",
                        null);
                    return;
                }

                // Waits for a suitable moment to show the reminder. Only the request token cancels
                // this wait, so preemption interrupts it but the max-age timer does not.
                await WaitForSafeReminderMomentAsync(gateDecision, requestStartedMs, requestCancellation.Token);
                var publishAfterMs = TimeSyncEngine.GetAdjustedTimestampMs("advice");
                // Age and drift are measured again after the wait, because the wait may have taken
                // long enough to make the advice stale.
                responseAgeMs = Math.Max(0, publishAfterMs - requestStartedMs);
                frameDriftMs = Math.Abs(session.CurrentFrame.TimestampMs - sourceFrameTimestamp);
                // Second staleness check, against the post-wait age and drift, before anything is
                // shown.
                if (ShouldDiscardFastAdviceResponse(
                    responseAgeMs,
                    frameDriftMs,
                    session.CurrentFrame,
                    gateDecision))
                {
                    LiveSyncTestLog.Write(
                        "FastAdviceDiscarded",
                        $"reason=expired_while_waiting_for_turn responseAgeMs={responseAgeMs} frameDriftMs={frameDriftMs} input={analysisStats.LatestAdviceInputId}");
                    return;
                }

                // Scene checks use a snapshot taken after the wait, the latest state before
                // publishing.
                var completedRealtimeBeforePublish =
                    realtimeSceneTracker.GetSnapshot(session.CurrentFrame.TimestampMs);
                if (ShouldDiscardForCurrentSpecialHighLoad(
                        gateDecision,
                        completedRealtimeBeforePublish))
                {
                    LiveSyncTestLog.Write(
                        "FastAdviceDiscarded",
                        $"reason=room_entered_special_high input={analysisStats.LatestAdviceInputId} type={LiveSyncTestLog.Clean(gateDecision.TriggerType)}");
                    return;
                }
                if (ShouldDiscardMultiHostAdviceForSoloScene(
                    analysisStats,
                    completedRealtimeBeforePublish))
                {
                    LiveSyncTestLog.Write(
                        "FastAdviceDiscarded",
                        $"reason=scene_returned_solo input={analysisStats.LatestAdviceInputId} scene={LiveSyncTestLog.Clean(completedRealtimeBeforePublish.Reason)} advice={LiveSyncTestLog.Clean(analysisStats.LatestAdvice)}");
                    UpdateHighValueAlert(
                        gateDecision,
                        "场景已回到单播，已丢弃旧建议",
                        null);
                    return;
                }

                UpdateHighValueAlert(
                    gateDecision,
                    reminderShadowMode ? "影子建议已生成，未推送主播" : "已转成悬浮窗建议",
                    null);
                // Marked as generated at the actual publish time. The cooldown is committed only
                // after the publish and registration below.
                highValueSceneGate.MarkGenerated(gateDecision, publishAfterMs);

                var reminderDirectionPayloads =
                    ReminderPresentationPolicy.NormalizeDirections(analysisStats.Directions);
                var hasCompleteDirections =
                    reminderExpectsDirections && reminderDirectionPayloads.Count > 0;

                // Published as version 1, a standalone reminder. Part "combined" carries the
                // directions when they are expected and present; otherwise part "main" goes out
                // with no list.
                session.PublishExternalAdvice(
                    analysisStats.LatestAdvice,
                    reminderShadowMode ? "FastCoachShadow" : "FastCoach",
                    analysisStats.LiveRoomDiagnosis,
                    analysisStats.WhyItMatters,
                    analysisStats.NextMove,
                    analysisStats.TeleprompterLine,
                    "",
                    gateDecision.TriggerType,
                    reminderId,
                    reminderEventId,
                    reminderTargetAudienceId,
                    reminderPriority,
                    reminderExpiresAtMs,
                    hasCompleteDirections ? "combined" : "main",
                    1,
                    reminderExpectsDirections,
                    hasCompleteDirections ? reminderDirectionPayloads : null);
                if (!reminderShadowMode)
                {
                    // Registers the teleprompter line, whereas the partial path registers the
                    // partial message text.
                    reminderExecutionTracker.Register(
                        gateDecision.TriggerType,
                        analysisStats.TeleprompterLine,
                        publishAfterMs,
                        gateDecision.RelationshipAction?.TaskId ?? "",
                        gateDecision.RelationshipAction?.DisplayName ?? gateDecision.TargetName);
                }
                reminderShadowEvidence.Write(
                    "combined_ready",
                    new
                    {
                        gateDecision.TriggerType,
                        analysisStats.TeleprompterLine,
                        directions = reminderDirectionPayloads,
                        analysisStats.Status,
                        analysisStats.MainStatus,
                        analysisStats.AuxiliaryStatus,
                        analysisStats.MainElapsedMs,
                        analysisStats.AuxiliaryElapsedMs,
                        analysisStats.ReminderTotalAgeMs,
                        pushedToHost = !reminderShadowMode
                    });
                // Cooldown starts at the publish time, matching the partial path, so repeat
                // triggers are measured from when the host saw the advice.
                highValueSceneGate.CommitCooldown(gateDecision, publishAfterMs);
                if (traceEnabled)
                {
                    DiagnosticMode.Trace(
                        traceDirectory,
                        "publish",
                        "event_committed",
                        new
                        {
                            analysisStats.LatestAdviceInputId,
                            gate = CreateDiagnosticGateTrace(gateDecision)
                        });
                }
                LiveSyncTestLog.Write(
                    "FastAdviceOverlayUpdated",
                    $"inputId={analysisStats.LatestAdviceInputId} diagnosis={LiveSyncTestLog.Clean(analysisStats.LiveRoomDiagnosis)} next={LiveSyncTestLog.Clean(analysisStats.NextMove)} advice={LiveSyncTestLog.Clean(analysisStats.LatestAdvice)}");
                if (traceEnabled)
                {
                    DiagnosticMode.Trace(
                        traceDirectory,
                        "publish",
                        "overlay_updated",
                        new
                        {
                            analysisStats.LatestAdviceInputId,
                            analysisStats.LiveRoomDiagnosis,
                            analysisStats.NextMove,
                            analysisStats.TeleprompterLine,
                            analysisStats.LatestAdvice
                        });
                }
            }
        }
        catch (OperationCanceledException) when (requestCancellation.IsCancellationRequested || timingCancellation.IsCancellationRequested)
        {
            // The filter sends cancellations from this request's own tokens, whether preempted or
            // timed out, here. Any other OperationCanceledException falls through to the general
            // handler.
            LiveSyncTestLog.Write(
                "FastAdviceCancelled",
                $"type={LiveSyncTestLog.Clean(gateDecision.TriggerType)} key={LiveSyncTestLog.Clean(gateDecision.CooldownKey)} maxAgeMs={GetFastAdviceMaxAgeMs(gateDecision)}");
        }
        catch (Exception ex)
        {
            // Other failures, including ones thrown from the wait or publish steps, are logged and
            // end the request.
            LiveSyncTestLog.Write("FastAnalysisError", LiveSyncTestLog.Clean(ex.Message));
        }
        finally
        {
            // Shared fields are cleared only if they still refer to this request's token source.
            if (ReferenceEquals(fastAdviceCancellation, requestCancellation))
            {
                fastAdviceCancellation = null;
                activeFastAdviceDecision = null;
            }
            // Only the request source is disposed here; the linked timing source is disposed by
            // its using declaration.
            requestCancellation.Dispose();
            // Released last, so a new request cannot start until the shared fields have been
            // cleared.
            Interlocked.Exchange(ref fastAdviceRunning, 0);
        }
    }
}
