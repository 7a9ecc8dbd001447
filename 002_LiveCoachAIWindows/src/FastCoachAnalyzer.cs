/*
 * Produces one coaching reminder for a decision card and records how it was produced, choosing
 * between locally built cue lines and model requests. If the configuration is unusable, or the
 * event is technical, a local cue is published without a model call, and cards whose opportunity
 * assessment asks to intervene go to the value-gated strategy instead. Otherwise a main request
 * for the teleprompter line starts at once, alongside an auxiliary request for directions when the
 * event expects them, and high-risk events may race a second main request against the first. The
 * chosen main line passes format, fact-boundary, response, repetition and core-circle checks, with
 * at most one main retry, and is pushed to onTeleprompterReady before the auxiliary result is
 * awaited, validated and repaired once. The paths that complete in this method append one record
 * through AppendRecord and return stats built from it, while cancellation surfaces as an
 * exception.
 */
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal sealed partial class FastCoachAnalyzer
{
    /// <summary>
    /// Runs the split main/auxiliary flow for one card; started is the monotonic start time, so
    /// each latency is measured from the call that began the analysis. The main token governs the
    /// main, competition and retry requests, and the auxiliary token governs only the directions
    /// request and its repair.
    /// </summary>
    private async Task<FastCoachAnalyzeStats> AnalyzeSplitAsync(
        AiAnalysisInput? input,
        SignalFrame? currentFrame,
        DoubaoBehaviorConfig config,
        long timestampMs,
        long started,
        HighValueSceneGateDecision gateDecision,
        ReminderDecisionCard decisionCard,
        string auxiliaryContextJson,
        IReadOnlyList<RecentReminderReference> recentReminders,
        IReadOnlyList<string> crossSessionExpressionSkeletons,
        string? currentLiveSessionId,
        Func<FastCoachPartialAdvice, Task>? onTeleprompterReady,
        CancellationToken cancellationToken,
        CancellationToken auxiliaryCancellationToken)
    {
        // Built once and reused by the first main request, the high-risk competition request, both
        // kinds of main retry and the value-gated strategy, so every main-side prompt sees the
        // same context.
        var mainContextJson = JsonSerializer.Serialize<object>(
            decisionCard.ToMainPromptPayload(recentReminders, crossSessionExpressionSkeletons),
            JsonOptions);
        // The character counts go to the log and the trace only; nothing below branches on them.
        var mainContextChars = mainContextJson.Length;
        var auxiliaryContextChars = auxiliaryContextJson.Length;
        LiveSyncTestLog.Write(
            "FastAdviceSplitStarted",
            $"mainContextChars={mainContextChars} auxiliaryContextChars={auxiliaryContextChars}");
        // The trace keeps the first 5000 characters of the main context through Trim, so a very
        // large payload is still traced without storing it whole.
        DiagnosticMode.Trace(
            capturesRoot,
            "ai_context",
            "split_request_context",
            new
            {
                main_chars = mainContextChars,
                auxiliary_chars = auxiliaryContextChars,
                main_context = Trim(mainContextJson, 5000)
            });

        // Local-rules mode: with no usable model configuration, only locally built cue lines or
        // the value-gated strategy can produce a reminder.
        if (!config.IsUsable)
        {
            // The technical fallback is tried first; the high-risk fallback only runs when it
            // fails, and it writes into the same localCue variable.
            if (TryBuildTechnicalSafeFallback(decisionCard.EventType, out var localCue)
                || TryBuildHighRiskSafeFallback(decisionCard, out localCue))
            {
                // This latency is reused as arrival, elapsed and total age below, because no
                // remote part exists on this path.
                var localLatencyMs = TimeSyncEngine.GetMonotonicRawMs() - started;
                // The callback is optional; when it is null the cue is still recorded and
                // returned, it is just not pushed to the teleprompter early.
                if (onTeleprompterReady != null)
                {
                    await onTeleprompterReady(new FastCoachPartialAdvice(
                        localCue,
                        localLatencyMs,
                        "",
                        "",
                        "",
                        false));
                }
                // Confidence is the gate score scaled to 0..1 and clamped: a score of 85 gives
                // 0.85, 140 gives 1.0 and -5 gives 0.0. The three explanation fields stay empty on
                // this path.
                var parsedLocalRules = new FastCoachParsedAdvice(
                    localCue,
                    decisionCard.WhyNow,
                    Math.Clamp(gateDecision.Score / 100d, 0d, 1d),
                    gateDecision.CooldownKey,
                    decisionCard.EventLabel,
                    true,
                    "",
                    "",
                    "",
                    localCue);
                // The raw response is a small JSON note rather than model output, and token counts
                // are null because no request was sent. The with-expression overrides the success
                // defaults so the record reads as a partial success with a local main and no
                // auxiliary part.
                var localRulesRecord = FastCoachAdviceRecord.CreateSuccess(
                    input,
                    config,
                    timestampMs,
                    parsedLocalRules,
                    JsonSerializer.Serialize(
                        new { mode = "local_rules_only", test_only = false, event_type = "dpapi_credential_unavailable" },
                        JsonOptions),
                    null,
                    null,
                    null,
                    localLatencyMs) with
                {
                    Status = "PartialSuccess",
                    OverallStatus = "partial_success",
                    MainStatus = "local_safe_fallback",
                    MainError = "local_rules_only",
                    MainElapsedMs = localLatencyMs,
                    AuxiliaryStatus = "not_requested",
                    AuxiliaryElapsedMs = 0,
                    MainArrivalMs = localLatencyMs,
                    ReminderTotalAgeMs = localLatencyMs
                };
                // The record is appended before the stats are returned, so the log holds the cue
                // even if the caller drops the stats.
                AppendRecord(localRulesRecord);
                LiveSyncTestLog.Write(
                    "FastAdviceLocalRulesPublished",
                    $"event={LiveSyncTestLog.Clean(decisionCard.EventType)} latencyMs={localLatencyMs}");
                // The error slot carries local_rules_only and the three token counts are null; the
                // empty direction array and zero auxiliary time match the not_requested auxiliary
                // status.
                return new FastCoachAnalyzeStats(
                    "PartialSuccess",
                    config.Model,
                    localRulesRecord.InputId,
                    localCue,
                    localLatencyMs,
                    null,
                    null,
                    null,
                    "local_rules_only",
                    "",
                    "",
                    "",
                    localCue,
                    localLatencyMs,
                    Array.Empty<ReminderDirectionPayload>(),
                    localRulesRecord.MainStatus,
                    localRulesRecord.MainError,
                    localLatencyMs,
                    localRulesRecord.AuxiliaryStatus,
                    "",
                    0L,
                    localLatencyMs,
                    null,
                    localLatencyMs);
            }
            // Reached only when neither local fallback applied, so a card that asks to intervene
            // still goes to the value-gated strategy even though the configuration is unusable.
            var opportunity = decisionCard.OpportunityAssessment;
            if (opportunity is { ShouldIntervene: true })
            {
                return await AnalyzeValueGatedStrategyAsync(
                    input,
                    currentFrame,
                    config,
                    timestampMs,
                    started,
                    gateDecision,
                    decisionCard,
                    opportunity,
                    mainContextJson,
                    recentReminders,
                    currentLiveSessionId,
                    onTeleprompterReady,
                    cancellationToken);
            }
            // With no local cue and no intervention, the call fails; the reason text names the
            // event type and is stored in both the record and the stats.
            var failureReason = $"本地规则模式没有适用于 {decisionCard.EventType} 的安全话术。";
            AppendRecord(FastCoachAdviceRecord.CreateFailure(input, config, timestampMs, failureReason, TimeSyncEngine.GetMonotonicRawMs() - started));
            LiveSyncTestLog.Write(
                "FastAdviceLocalRulesSkipped",
                $"event={LiveSyncTestLog.Clean(decisionCard.EventType)} reason=no_safe_fallback");
            // A null input gives an empty input id rather than an exception.
            return FastCoachAnalyzeStats.Failed(config.Model, input?.InputId ?? "", failureReason, TimeSyncEngine.GetMonotonicRawMs() - started);
        }

        // Technical events bypass the model even when it is configured: the local cue is published
        // and recorded at once, and no main or auxiliary request is started.
        if (TryBuildTechnicalSafeFallback(decisionCard.EventType, out var technicalCue))
        {
            var localLatencyMs = TimeSyncEngine.GetMonotonicRawMs() - started;
            if (onTeleprompterReady != null)
            {
                // Unlike the local-rules and high-risk fallbacks, this partial advice passes true
                // as its final flag.
                await onTeleprompterReady(new FastCoachPartialAdvice(
                    technicalCue,
                    localLatencyMs,
                    "",
                    "",
                    "",
                    true));
            }
            // Technical cues carry fixed explanation texts (acknowledge the feedback, then check),
            // so the teleprompter and the record show filled fields instead of empty ones.
            var parsedLocal = new FastCoachParsedAdvice(
                technicalCue,
                decisionCard.WhyNow,
                Math.Clamp(gateDecision.Score / 100d, 0d, 1d),
                gateDecision.CooldownKey,
                decisionCard.EventLabel,
                true,
                "收到反馈，马上检查",
                "目的：先让观众知道已收到反馈；影响：主播能稳住现场，直播间少一层不确定。",
                "口气：简短、可靠；原因：技术反馈需要先确认再检查。",
                technicalCue);
            // MainError names the bypass, so the record shows that the model was skipped on
            // purpose rather than failing.
            var record = FastCoachAdviceRecord.CreateSuccess(
                input,
                config,
                timestampMs,
                parsedLocal,
                JsonSerializer.Serialize(
                    new { mode = "local_technical_safety_fallback", test_only = false, event_type = decisionCard.EventType },
                    JsonOptions),
                null,
                null,
                null,
                localLatencyMs) with
            {
                Status = "PartialSuccess",
                OverallStatus = "partial_success",
                MainStatus = "local_safe_fallback",
                MainError = "model_bypassed_for_technical_safety",
                MainElapsedMs = localLatencyMs,
                AuxiliaryStatus = "not_requested",
                AuxiliaryElapsedMs = 0,
                MainArrivalMs = localLatencyMs,
                ReminderTotalAgeMs = localLatencyMs
            };
            AppendRecord(record);
            LiveSyncTestLog.Write(
                "FastAdviceTechnicalSafetyFallback",
                $"event={decisionCard.EventType} latencyMs={localLatencyMs}");
            // Unlike the local-rules return, this one passes the three fixed explanation texts
            // from parsedLocal through to the stats.
            return new FastCoachAnalyzeStats(
                "PartialSuccess",
                config.Model,
                record.InputId,
                technicalCue,
                localLatencyMs,
                null,
                null,
                null,
                "model_bypassed_for_technical_safety",
                parsedLocal.LiveRoomDiagnosis,
                parsedLocal.WhyItMatters,
                parsedLocal.NextMove,
                technicalCue,
                localLatencyMs,
                Array.Empty<ReminderDirectionPayload>(),
                record.MainStatus,
                record.MainError,
                localLatencyMs,
                record.AuxiliaryStatus,
                "",
                0L,
                localLatencyMs,
                null,
                localLatencyMs);
        }

        // This check comes after the technical bypass, so a technical event never reaches the
        // value-gated strategy on this path.
        var opportunityAssessment = decisionCard.OpportunityAssessment;
        if (opportunityAssessment is { ShouldIntervene: true })
        {
            // The value-gated strategy sends only the main line, so it takes the main token.
            return await AnalyzeValueGatedStrategyAsync(
                input,
                currentFrame,
                config,
                timestampMs,
                started,
                gateDecision,
                decisionCard,
                opportunityAssessment,
                mainContextJson,
                recentReminders,
                currentLiveSessionId,
                onTeleprompterReady,
                cancellationToken);
        }

        // All main-side work hangs off splitCancellation, which is linked to the main token, so
        // cancelling the caller's main token stops the first main request, the competition request
        // and any main retry together.
        using var splitCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The auxiliary request gets its own source linked only to the auxiliary token, so it can
        // be cancelled after a main failure without touching the main side.
        using var auxiliaryAttemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(auxiliaryCancellationToken);
        // When the event does not expect directions, no auxiliary request is sent and the final
        // status cannot become partial because of the auxiliary part.
        var auxiliaryRequired = ReminderPresentationPolicy.ShouldExpectDirections(decisionCard.EventType);
        // The total main deadline comes from the LIVECOACH_MAIN_TIMEOUT_MS setting through
        // ReadRequestTimeoutMs, with the default and the 2000 lower figure passed here.
        var mainTotalDeadlineMs = ReadRequestTimeoutMs(
            "LIVECOACH_MAIN_TIMEOUT_MS",
            DefaultMainRequestTimeoutMs,
            2000,
            DefaultMainRequestTimeoutMs);
        // The first main attempt gets the deadline minus the publish reserve, never less than 1000
        // ms: with a 6000 ms deadline and a 600 ms reserve it gets 5400 ms, while a 1200 ms
        // deadline still gets 1000 ms.
        var mainSingleTimeoutMs = Math.Max(1000, mainTotalDeadlineMs - MainPublishReserveMs);
        // A separate source for the first main request lets a winning competition request cancel
        // it without cancelling the split as a whole.
        using var mainAttemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            splitCancellation.Token);
        // The competition request has its own source so that a winning first request can cancel
        // it, and so its timeout can be set only once the race starts.
        using var competitionCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            splitCancellation.Token);

        // Any later main retry is bounded by what is left of the total deadline instead of getting
        // a fresh full timeout, so the publish reserve is kept however late the retry starts.
        async Task<FastAdvicePartResult> SendMainRetryAsync(
            string partName,
            string systemPrompt,
            double temperature,
            int maxOutputTokens)
        {
            // For example, a 6000 ms deadline with 4200 ms elapsed and a 600 ms reserve leaves
            // 1200 ms. If the budget is already spent, the floor of 1 keeps CancelAfter from
            // receiving -1 (no timeout) or a value below -1 (which throws), and the retry is
            // cancelled almost at once.
            var remainingMs = Math.Max(
                1,
                mainTotalDeadlineMs - (int)(TimeSyncEngine.GetMonotonicRawMs() - started) - MainPublishReserveMs);
            // The retry source is disposed when the local function returns, once the request has
            // finished.
            using var retryCancellation = CancellationTokenSource.CreateLinkedTokenSource(splitCancellation.Token);
            retryCancellation.CancelAfter(remainingMs);
            return await SendAdvicePartAsync(
                config,
                partName,
                systemPrompt,
                mainContextJson,
                maxOutputTokens,
                temperature,
                retryCancellation.Token);
        }

        // Started without awaiting, so the main request runs concurrently with the auxiliary
        // request and with any competition delay below. It is capped at 96 output tokens and flash
        // escalation is turned off.
        Task<FastAdvicePartResult> mainTask = SendAdvicePartWithPolicyAsync(
            config,
            "main",
            BuildMainReminderSystemPrompt(decisionCard),
            mainContextJson,
            maxOutputTokens: 96,
            temperature: 0.62,
            timeoutMs: mainSingleTimeoutMs,
            allowFlashEscalation: false,
            mainAttemptCancellation.Token);
        // When directions are not expected, the task is already completed with a not-requested
        // result, so the later awaits on auxiliaryTask return at once.
        Task<FastAdvicePartResult> auxiliaryTask = auxiliaryRequired
            ? SendAuxiliaryAdviceWithLatencyHedgeAsync(
                config,
                BuildAuxiliaryReminderSystemPrompt(decisionCard),
                auxiliaryContextJson,
                decisionCard,
                ReadRequestTimeoutMs(
                    "LIVECOACH_AUXILIARY_TIMEOUT_MS",
                    DefaultAuxiliaryRequestTimeoutMs,
                    2000,
                    15000),
                auxiliaryAttemptCancellation.Token)
            : Task.FromResult(FastAdvicePartResult.NotRequested());
        // These stay null and false unless the high-risk race actually starts; the failure and
        // fallback records report them as not_started.
        FastAdvicePartResult? competitionResult = null;
        var highRiskCompetitionStarted = false;
        FastAdvicePartResult mainResult;
        // Events outside the high-risk set just await the first main request.
        if (ShouldUseHighRiskMainCompetition(decisionCard.EventType))
        {
            // The listed events use a delay of 1, which means the competition request starts
            // immediately. Any other high-risk event waits for the delay from the
            // LIVECOACH_HIGH_RISK_COMPETITION_DELAY_MS setting (passed 400 and 4000), giving the
            // first request that long to answer alone.
            var competitionDelayMs = decisionCard.EventType is
                "link_mic_round_gap"
                or "persona_evaluation"
                or "core_audience_circle_active"
                or "accumulated_high_value_gift"
                or "concentrated_high_value_support"
                or "small_room_emotional_connection"
                or "high_value_question"
                or "high_potential_viewer_conversation"
                or "low_density_audience_opportunity"
                or "audience_relationship_step"
                or "content_continuation"
                or "solo_content_void"
                or "major_fresh_gift"
                or "hidden_high_value_gift"
                or "small_room_persona_recognition"
                or "anchor_positive_momentum"
                    ? 1
                    : ReadRequestTimeoutMs(
                        "LIVECOACH_HIGH_RISK_COMPETITION_DELAY_MS",
                        DefaultHighRiskCompetitionDelayMs,
                        400,
                        4000);
            // A delay of 1 or less skips the waiting race entirely; only the listed events produce
            // it, since 1 is below the 400 passed for the setting.
            var immediateCompetition = competitionDelayMs <= 1;
            // If the split is cancelled during the delay, the delay task ends cancelled and
            // WhenAny returns it without throwing; the cancellation check in the else branch then
            // throws.
            Task? completedBeforeDelay = immediateCompetition
                ? null
                : await Task.WhenAny(
                    mainTask,
                    Task.Delay(competitionDelayMs, splitCancellation.Token));
            // The first request answered within the delay, so its result is taken as is, whether
            // it succeeded or failed, and no competition request is sent.
            if (!immediateCompetition
                && ReferenceEquals(completedBeforeDelay, mainTask))
            {
                mainResult = await mainTask;
            }
            else
            {
                // Stops before starting a second request when the split was cancelled while
                // waiting.
                splitCancellation.Token.ThrowIfCancellationRequested();
                var elapsedBeforeCompetitionMs = TimeSyncEngine.GetMonotonicRawMs() - started;
                // Budget for the race: deadline minus time already spent minus the publish
                // reserve. For example, 6000 - 2500 - 600 leaves 2900 ms.
                var remainingCompetitionTimeoutMs = mainTotalDeadlineMs
                    - (int)elapsedBeforeCompetitionMs
                    - MainPublishReserveMs;
                // Under 900 ms left is treated as too little for a second request to be worth it,
                // so the call just waits on the first request.
                if (remainingCompetitionTimeoutMs < 900)
                {
                    mainResult = await mainTask;
                }
                else
                {
                    // From here the competition has begun, and the records show its status and
                    // content.
                    highRiskCompetitionStarted = true;
                    // The competition request stops at the same point at which the publish reserve
                    // would be reached.
                    competitionCancellation.CancelAfter(remainingCompetitionTimeoutMs);
                    // The competition request uses its own system prompt, a lower temperature
                    // (0.38) and a shorter 80-token cap, over the same main context.
                    var competitionTask = SendAdvicePartAsync(
                        config,
                        "main_competition",
                        BuildHighRiskCompetitionSystemPrompt(decisionCard),
                        mainContextJson,
                        maxOutputTokens: 80,
                        temperature: 0.38,
                        competitionCancellation.Token);
                    // Each candidate is tagged with its cohort so the loop knows which other
                    // source to cancel when a candidate wins.
                    var competitionCandidates = new List<(string Cohort, Task<FastAdvicePartResult> Task)>
                    {
                        ("primary", mainTask),
                        ("competition", competitionTask)
                    };
                    // Keeps the latest result that finished but did not pass, so a failure can
                    // report a real model result instead of the generic deadline error.
                    FastAdvicePartResult? lastNonUsableMainResult = null;
                    // Default result for the race; it is kept only if the loop ends with no usable
                    // candidate and no unusable result was observed.
                    mainResult = FastAdvicePartResult.Failed(
                        "timeout",
                        elapsedBeforeCompetitionMs,
                        "main_competition_deadline_exhausted");
                    // Handles results in finishing order: the first one that passes wins, and an
                    // unusable one is dropped while the loop waits for the other.
                    while (competitionCandidates.Count > 0)
                    {
                        var done = await Task.WhenAny(
                            competitionCandidates.Select(item => item.Task));
                        // Finds the entry whose task WhenAny returned, by reference, so it can be
                        // removed and its cohort read.
                        var observedCompetitionWinner = competitionCandidates.First(item =>
                            ReferenceEquals(item.Task, done));
                        competitionCandidates.Remove(observedCompetitionWinner);
                        // Results are read through ObservePartTaskAsync rather than by awaiting
                        // the task directly.
                        var observedResult = await ObservePartTaskAsync(
                            observedCompetitionWinner.Task);
                        // Only a result that gives a legal main candidate for this card can win; a
                        // fast answer that fails the check does not end the race.
                        if (TryGetUsableMainCandidate(
                                observedResult,
                                decisionCard,
                                out _))
                        {
                            mainResult = observedResult;
                            // The faster path is the legal publication
                            // owner. Cancel the other path; never block
                            // the first teleprompter on a slower model.
                            if (observedCompetitionWinner.Cohort == "primary")
                            {
                                competitionCancellation.Cancel();
                            }
                            else
                            {
                                mainAttemptCancellation.Cancel();
                            }
                            break;
                        }
                        // An unusable result is remembered; if the other candidate also fails, the
                        // later one is the one reported.
                        lastNonUsableMainResult = observedResult;
                    }

                    // When no candidate passed, the failure takes the last unusable result, with a
                    // blank status replaced by parse_error and the error prefixed
                    // no_legal_competition_result and cut to 120 characters, for example
                    // "no_legal_competition_result:empty_line".
                    if (!mainResult.Success
                        && lastNonUsableMainResult != null)
                    {
                        mainResult = lastNonUsableMainResult with
                        {
                            Status = string.IsNullOrWhiteSpace(lastNonUsableMainResult.Status)
                                ? "parse_error"
                                : lastNonUsableMainResult.Status,
                            Error = $"no_legal_competition_result:{Trim(lastNonUsableMainResult.Error, 120)}"
                        };
                    }

                    // The competition task is observed even when it lost and was cancelled, so its
                    // status and content can be logged and stored in the failure records.
                    competitionResult = await ObservePartTaskAsync(competitionTask);
                    LiveSyncTestLog.Write(
                        "FastAdviceHighRiskCompetition",
                        $"event={decisionCard.EventType} winner={mainResult.Success} primary={mainTask.Status} competition={competitionResult.Status}");
                }
            }
        }
        else
        {
            // Non-high-risk path: the result of the single main request decides what follows.
            mainResult = await mainTask;
        }
        // On main failure the auxiliary part is abandoned, because directions are not published
        // without a main line.
        if (!mainResult.Success)
        {
            // The auxiliary request is cancelled first and then observed, so its partial status
            // and content still reach the record without waiting for it to run to completion.
            auxiliaryAttemptCancellation.Cancel();
            // Observing here also keeps a cancelled auxiliary task from being left unobserved.
            var abandonedAuxiliaryResult = await ObservePartTaskAsync(auxiliaryTask);
            // High-risk events fall back to a local cue instead of publishing nothing; other
            // events fall through to the failure record.
            if (TryBuildHighRiskSafeFallback(decisionCard, out var technicalHighRiskCue))
            {
                var fallbackLatencyMs = TimeSyncEngine.GetMonotonicRawMs() - started;
                if (onTeleprompterReady != null)
                {
                    await onTeleprompterReady(new FastCoachPartialAdvice(
                        technicalHighRiskCue,
                        fallbackLatencyMs,
                        "",
                        "",
                        "",
                        false));
                }
                // As in the local-rules path, the explanation fields stay empty and the cue
                // doubles as the teleprompter line.
                var parsedTechnicalFallback = new FastCoachParsedAdvice(
                    technicalHighRiskCue,
                    decisionCard.WhyNow,
                    Math.Clamp(gateDecision.Score / 100d, 0d, 1d),
                    gateDecision.CooldownKey,
                    decisionCard.EventLabel,
                    true,
                    "",
                    "",
                    "",
                    technicalHighRiskCue);
                // The raw response keeps what the failed main, the competition and the abandoned
                // auxiliary request returned, so the fallback can be compared with the model
                // output later.
                var record = FastCoachAdviceRecord.CreateSuccess(
                    input,
                    config,
                    timestampMs,
                    parsedTechnicalFallback,
                    JsonSerializer.Serialize(
                        new
                        {
                            mode = "local_safe_fallback",
                            test_only = !IsAcceptanceFaultInjected(),
                            event_type = decisionCard.EventType,
                            main_status = mainResult.Status,
                            main_content = mainResult.Content,
                            competition_started = highRiskCompetitionStarted,
                            competition_status = competitionResult?.Status ?? "not_started",
                            competition_content = competitionResult?.Content ?? "",
                            auxiliary_content = abandonedAuxiliaryResult.Content
                        },
                        JsonOptions),
                    null,
                    null,
                    null,
                    fallbackLatencyMs) with
                {
                    Status = "PartialSuccess",
                    OverallStatus = "partial_success",
                    MainStatus = "local_safe_fallback",
                    MainError = mainResult.Error,
                    MainElapsedMs = fallbackLatencyMs,
                    AuxiliaryStatus = "not_requested",
                    AuxiliaryError = "suppressed_after_main_failure",
                    AuxiliaryElapsedMs = 0,
                    MainArrivalMs = fallbackLatencyMs,
                    ReminderTotalAgeMs = fallbackLatencyMs
                };
                AppendRecord(record);
                LiveSyncTestLog.Write(
                    "FastAdviceHighRiskSafeFallback",
                    $"event={decisionCard.EventType} reason={LiveSyncTestLog.Clean(mainResult.Error)}");
                // The error slot reads local_safe_fallback followed by the main error, for example
                // "local_safe_fallback:timeout".
                return new FastCoachAnalyzeStats(
                    "PartialSuccess",
                    config.Model,
                    record.InputId,
                    technicalHighRiskCue,
                    fallbackLatencyMs,
                    null,
                    null,
                    null,
                    $"local_safe_fallback:{mainResult.Error}",
                    "",
                    "",
                    "",
                    technicalHighRiskCue,
                    fallbackLatencyMs,
                    Array.Empty<ReminderDirectionPayload>(),
                    record.MainStatus,
                    record.MainError,
                    fallbackLatencyMs,
                    record.AuxiliaryStatus,
                    record.AuxiliaryError,
                    0L,
                    fallbackLatencyMs,
                    null,
                    fallbackLatencyMs);
            }
            // From here the call has no main line at all and is recorded as a failure.
            LiveSyncTestLog.Write("FastAdviceSplitMainFailed", $"status={mainResult.Status} latencyMs={mainResult.LatencyMs} error={LiveSyncTestLog.Clean(mainResult.Error)}");
            // Unlike the fallback records, this one keeps the real main and auxiliary statuses,
            // errors and latencies instead of not_requested and zero.
            var failureRecord = FastCoachAdviceRecord.CreateFailure(
                input,
                config,
                timestampMs,
                mainResult.Error,
                TimeSyncEngine.GetMonotonicRawMs() - started) with
            {
                Status = "Failed",
                OverallStatus = "failed",
                MainStatus = mainResult.Status,
                MainError = mainResult.Error,
                MainElapsedMs = mainResult.LatencyMs,
                AuxiliaryStatus = abandonedAuxiliaryResult.Status,
                AuxiliaryError = abandonedAuxiliaryResult.Error,
                AuxiliaryElapsedMs = abandonedAuxiliaryResult.LatencyMs,
                ReminderTotalAgeMs = TimeSyncEngine.GetMonotonicRawMs() - started,
                RawResponse = JsonSerializer.Serialize(
                    new
                    {
                        mode = "split_main_auxiliary",
                        main = mainResult.Content,
                        competition = competitionResult?.Content ?? "",
                        competition_status = competitionResult?.Status ?? "not_started",
                        auxiliary = abandonedAuxiliaryResult.Content,
                        main_status = mainResult.Status,
                        auxiliary_status = abandonedAuxiliaryResult.Status
                    },
                    JsonOptions)
            };
            AppendRecord(failureRecord);
            // Stats for a failure carry empty advice and teleprompter lines, null tokens and
            // directions, and the abandoned auxiliary outcome.
            return new FastCoachAnalyzeStats(
                failureRecord.Status,
                config.Model,
                failureRecord.InputId,
                "",
                failureRecord.LatencyMs,
                null,
                null,
                null,
                mainResult.Error,
                "",
                "",
                "",
                "",
                null,
                null,
                mainResult.Status,
                mainResult.Error,
                mainResult.LatencyMs,
                abandonedAuxiliaryResult.Status,
                abandonedAuxiliaryResult.Error,
                abandonedAuxiliaryResult.LatencyMs,
                null,
                null,
                failureRecord.ReminderTotalAgeMs);
        }

        // The main output is resolved into a single candidate line; when it does not resolve,
        // mainFormatReason explains why, and the candidate left in the out value is what the
        // empty-line check below tests.
        var mainIsCandidate = TryResolveMainCandidate(
            mainResult.Content,
            decisionCard,
            out var finalMainCandidate,
            out var mainFormatReason);
        FastAdvicePartResult? mainSafetyRetry = null;
        var mainFactViolation = "";
        var mainResponseViolation = "";
        // The fact-boundary and response checks only run on a resolved candidate, so a format
        // failure never sets either flag.
        var mainHasFactViolation = mainIsCandidate
            && TryGetFactBoundaryViolation(
                finalMainCandidate,
                decisionCard,
                out mainFactViolation);
        var mainHasResponseViolation = mainIsCandidate
            && TryGetMainResponseViolation(
                finalMainCandidate,
                decisionCard,
                out mainResponseViolation);
        // Picks one reason, in this order: the format reason, then the fact violation, then the
        // response violation. It feeds the retry prompt and the logs.
        var mainInvalidReason = !mainIsCandidate
            ? mainFormatReason
            : mainHasFactViolation
                ? mainFactViolation
                : mainResponseViolation;
        // Entered only for a resolved candidate that broke a fact or response rule; an unresolved
        // candidate skips straight to the empty-line check.
        if (mainHasFactViolation || mainHasResponseViolation)
        {
            // Technical events replace the offending line with the local technical cue instead of
            // asking the model again.
            if (TryBuildTechnicalSafeFallback(decisionCard.EventType, out var technicalRepairCue))
            {
                finalMainCandidate = technicalRepairCue;
                LiveSyncTestLog.Write(
                    "FastAdviceTechnicalSafetyFallback",
                    $"reason={LiveSyncTestLog.Clean(mainInvalidReason)}");
            }
            else
            {
                // The safety retry tells the model what was wrong with its line, runs at
                // temperature 0.55 with 700 output tokens, and is bounded by the remaining main
                // budget.
                mainSafetyRetry = await SendMainRetryAsync(
                    "main_safety_retry",
                    BuildMainReminderRetrySystemPrompt(finalMainCandidate, mainInvalidReason, decisionCard),
                    0.55,
                    700);
                var retryCandidate = "";
                var retryFormatReason = "";
                var retryFactViolation = "";
                var retryResponseViolation = "";
                // Each later check is guarded by the one before it, so a failed retry leaves the
                // candidate empty and every flag false.
                var retryFormatOk = mainSafetyRetry.Success
                    && TryResolveMainCandidate(mainSafetyRetry.Content, decisionCard, out retryCandidate, out retryFormatReason);
                var retryHasFactViolation = retryFormatOk && TryGetFactBoundaryViolation(
                    retryCandidate,
                    decisionCard,
                    out retryFactViolation);
                var retryHasResponseViolation = retryFormatOk && TryGetMainResponseViolation(
                    retryCandidate,
                    decisionCard,
                    out retryResponseViolation);
                // The retry must also keep the core-circle form rule, which the first line was not
                // checked against at this stage.
                var retryHasCoreCircleViolation = TryGetCoreCircleFormViolation(
                    retryCandidate,
                    decisionCard,
                    out var retryCoreCircleViolation);
                // The retry replaces the line only when it succeeded, resolved to a non-blank line
                // and broke no rule; anything else blanks the line and leads to the empty-line
                // path.
                if (mainSafetyRetry.Success
                    && retryFormatOk
                    && !string.IsNullOrWhiteSpace(retryCandidate)
                    && !retryHasFactViolation
                    && !retryHasResponseViolation
                    && !retryHasCoreCircleViolation)
                {
                    finalMainCandidate = retryCandidate;
                    LiveSyncTestLog.Write(
                        "FastAdviceMainSafetyRetry",
                        $"result=replaced reason={LiveSyncTestLog.Clean(mainInvalidReason)} latencyMs={mainSafetyRetry.LatencyMs}");
                }
                else
                {
                    // Blanking the line hands off to the empty-line path, which either uses a
                    // high-risk fallback or records a failure.
                    finalMainCandidate = "";
                    // The logged reason follows the same order as the checks: fact, response, core
                    // circle, then the format reason or the retry error, whichever FirstNonEmpty
                    // picks.
                    var rejectionReason = retryHasFactViolation
                        ? retryFactViolation
                        : retryHasResponseViolation
                            ? retryResponseViolation
                            : retryHasCoreCircleViolation
                                ? retryCoreCircleViolation
                                : FirstNonEmpty([retryFormatReason, mainSafetyRetry.Error]);
                    LiveSyncTestLog.Write(
                        "FastAdviceMainRejected",
                        $"reason={LiveSyncTestLog.Clean(mainInvalidReason)} retry={LiveSyncTestLog.Clean(rejectionReason)}");
                }
            }
        }

        // A blank line at this point covers three cases: the output did not resolve, the safety
        // retry was rejected, or the resolved line was blank.
        if (string.IsNullOrWhiteSpace(finalMainCandidate))
        {
            // As after a main failure, the auxiliary part is cancelled and observed, because
            // directions are not published without a main line.
            auxiliaryAttemptCancellation.Cancel();
            var abandonedAuxiliaryResult = await ObservePartTaskAsync(auxiliaryTask);
            var mainLatencyMs = TimeSyncEngine.GetMonotonicRawMs() - started;
            // The marker string becomes the main error in the record and stats; it never reaches
            // the teleprompter, because both branches below return.
            finalMainCandidate = "main_parse_error: missing_teleprompter_line";
            // High-risk events publish a local cue instead of failing; the raw note keeps the
            // first output, the retry and the auxiliary content.
            if (TryBuildHighRiskSafeFallback(decisionCard, out var parseFallbackCue))
            {
                if (onTeleprompterReady != null)
                {
                    await onTeleprompterReady(new FastCoachPartialAdvice(
                        parseFallbackCue,
                        mainLatencyMs,
                        "",
                        "",
                        "",
                        false));
                }
                var parsedParseFallback = new FastCoachParsedAdvice(
                    parseFallbackCue,
                    decisionCard.WhyNow,
                    Math.Clamp(gateDecision.Score / 100d, 0d, 1d),
                    gateDecision.CooldownKey,
                    decisionCard.EventLabel,
                    true,
                    "",
                    "",
                    "",
                    parseFallbackCue);
                var record = FastCoachAdviceRecord.CreateSuccess(
                    input,
                    config,
                    timestampMs,
                    parsedParseFallback,
                    JsonSerializer.Serialize(
                        new
                        {
                            mode = "local_safe_fallback",
                            test_only = !IsAcceptanceFaultInjected(),
                            event_type = decisionCard.EventType,
                            main_status = "parse_error",
                            main_error = mainInvalidReason,
                            main_content = mainResult.Content,
                            retry_status = mainSafetyRetry?.Status ?? "not_started",
                            retry_content = mainSafetyRetry?.Content ?? "",
                            auxiliary_content = abandonedAuxiliaryResult.Content
                        },
                        JsonOptions),
                    null,
                    null,
                    null,
                    mainLatencyMs) with
                {
                    Status = "PartialSuccess",
                    OverallStatus = "partial_success",
                    MainStatus = "local_safe_fallback",
                    MainError = finalMainCandidate,
                    MainElapsedMs = mainLatencyMs,
                    AuxiliaryStatus = "not_requested",
                    AuxiliaryError = "suppressed_after_main_parse_failure",
                    AuxiliaryElapsedMs = 0,
                    MainArrivalMs = mainLatencyMs,
                    ReminderTotalAgeMs = mainLatencyMs
                };
                AppendRecord(record);
                LiveSyncTestLog.Write(
                    "FastAdviceHighRiskSafeFallback",
                    $"event={decisionCard.EventType} reason=main_parse_error");
                return new FastCoachAnalyzeStats(
                    "PartialSuccess",
                    config.Model,
                    record.InputId,
                    parseFallbackCue,
                    mainLatencyMs,
                    null,
                    null,
                    null,
                    $"local_safe_fallback:{finalMainCandidate}",
                    "",
                    "",
                    "",
                    parseFallbackCue,
                    mainLatencyMs,
                    Array.Empty<ReminderDirectionPayload>(),
                    record.MainStatus,
                    record.MainError,
                    mainLatencyMs,
                    record.AuxiliaryStatus,
                    record.AuxiliaryError,
                    0L,
                    mainLatencyMs,
                    null,
                    mainLatencyMs);
            }
            // No fallback applies, so the call is recorded as failed with a parse_error main
            // status.
            LiveSyncTestLog.Write(
                "FastAdviceSplitMainFailed",
                "status=missing_teleprompter_line");
            // The raw note records whether a safety retry ran and why the first line was rejected.
            var failureRecord = FastCoachAdviceRecord.CreateFailure(
                input,
                config,
                timestampMs,
                finalMainCandidate,
                mainLatencyMs) with
            {
                Status = "Failed",
                OverallStatus = "failed",
                MainStatus = "parse_error",
                MainError = finalMainCandidate,
                MainElapsedMs = mainLatencyMs,
                AuxiliaryStatus = abandonedAuxiliaryResult.Status,
                AuxiliaryError = abandonedAuxiliaryResult.Error,
                AuxiliaryElapsedMs = abandonedAuxiliaryResult.LatencyMs,
                ReminderTotalAgeMs = mainLatencyMs,
                RawResponse = JsonSerializer.Serialize(
                    new
                    {
                        mode = "split_main_auxiliary",
                        main = mainResult.Content,
                        retry_content = mainSafetyRetry?.Content ?? "",
                        retry_status = mainSafetyRetry?.Status ?? "not_needed",
                        auxiliary = abandonedAuxiliaryResult.Content,
                        main_status = "parse_error",
                        main_error = mainInvalidReason,
                        auxiliary_status = abandonedAuxiliaryResult.Status
                    },
                    JsonOptions)
            };
            AppendRecord(failureRecord);
            return new FastCoachAnalyzeStats(
                failureRecord.Status,
                config.Model,
                failureRecord.InputId,
                "",
                failureRecord.LatencyMs,
                null,
                null,
                null,
                finalMainCandidate,
                "",
                "",
                "",
                "",
                null,
                null,
                "parse_error",
                finalMainCandidate,
                mainLatencyMs,
                abandonedAuxiliaryResult.Status,
                abandonedAuxiliaryResult.Error,
                abandonedAuxiliaryResult.LatencyMs,
                null,
                null,
                failureRecord.ReminderTotalAgeMs);
        }

        // The repetition baseline joins the cross-session skeletons with skeletons rebuilt from
        // recent spoken lines, dropping blanks and duplicates by ordinal comparison.
        var recentExpressionSkeletons = crossSessionExpressionSkeletons
            .Concat(recentReminders.Select(item => BuildLegacyExpressionSkeleton(item.SpokenLine)))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The line is compared by its expression skeleton rather than by its raw text.
        var initialExpressionSkeleton = BuildMainExpressionSkeleton(finalMainCandidate, decisionCard);
        // Returns whether the line counts as repeated and its similarity score, which the retry
        // acceptance below compares against.
        var (initialRepeated, initialSimilarity) = EvaluateExpressionRepetition(
            initialExpressionSkeleton,
            recentExpressionSkeletons);
        // The core-circle form check runs here too, because a line that passed the safety checks
        // may still break this rule.
        var initialCoreCircleViolation = TryGetCoreCircleFormViolation(
            finalMainCandidate,
            decisionCard,
            out var coreCircleViolationReason);
        // A dedupe or core-circle retry happens only when no safety retry has run and the card's
        // answer mode is not open_boundary, so each call makes at most one main retry.
        if (GetQuestionAnswerMode(decisionCard) != "open_boundary"
            && mainSafetyRetry == null
            && (initialRepeated | initialCoreCircleViolation))
        {
            // This retry runs hotter (0.76) with 1800 output tokens, to vary the wording, within
            // the remaining main budget. It passes the core-circle reason, which is empty when the
            // only trigger was repetition.
            mainSafetyRetry = await SendMainRetryAsync(
                "main_retry",
                BuildMainReminderRetrySystemPrompt(
                    finalMainCandidate,
                    coreCircleViolationReason,
                    decisionCard),
                0.76,
                1800);
            // A failed retry keeps the original line and only logs the status.
            if (mainSafetyRetry.Success)
            {
                var retryIsCandidate = TryResolveMainCandidate(
                    mainSafetyRetry.Content,
                    decisionCard,
                    out var retryCandidate,
                    out _);
                var (retryRepeated, retrySimilarity) = EvaluateExpressionRepetition(
                    BuildMainExpressionSkeleton(retryCandidate, decisionCard),
                    recentExpressionSkeletons);
                var retryHasCoreCircleViolation = TryGetCoreCircleFormViolation(
                    retryCandidate,
                    decisionCard,
                    out var retryCoreCircleViolation);
                var retryHasFactViolation = TryGetFactBoundaryViolation(
                    retryCandidate,
                    decisionCard,
                    out _);
                var retryHasResponseViolation = TryGetMainResponseViolation(
                    retryCandidate,
                    decisionCard,
                    out _);
                // The retry must be a clean, non-blank candidate. Then it wins if the first line
                // broke the core-circle rule, if the retry is not repeated, or if its similarity
                // fell by more than 0.05: first 0.90 and retry 0.84 passes (0.89 < 0.90), while
                // retry 0.86 does not (0.91).
                if (retryIsCandidate
                    && !string.IsNullOrWhiteSpace(retryCandidate)
                    && !retryHasCoreCircleViolation
                    && !retryHasFactViolation
                    && !retryHasResponseViolation
                    && (initialCoreCircleViolation
                        || !retryRepeated
                        || retrySimilarity + 0.05 < initialSimilarity))
                {
                    finalMainCandidate = retryCandidate;
                    LiveSyncTestLog.Write(
                        "FastAdviceMainDedupRetry",
                        $"result=replaced initialSimilarity={initialSimilarity:F2} retrySimilarity={retrySimilarity:F2} initialCoreViolation={initialCoreCircleViolation} latencyMs={mainSafetyRetry.LatencyMs}");
                }
                else
                {
                    LiveSyncTestLog.Write(
                        "FastAdviceMainDedupRetry",
                        $"result=kept_initial initialSimilarity={initialSimilarity:F2} retrySimilarity={retrySimilarity:F2} retryCoreViolation={retryHasCoreCircleViolation}:{LiveSyncTestLog.Clean(retryCoreCircleViolation)} latencyMs={mainSafetyRetry.LatencyMs}");
                }
            }
            else
            {
                LiveSyncTestLog.Write(
                    "FastAdviceMainDedupRetry",
                    $"result=retry_failed status={mainSafetyRetry.Status} latencyMs={mainSafetyRetry.LatencyMs}");
            }
        }

        // Safety-critical current-state contracts are checked after any
        // similarity retry and before publication.
        if (TryGetCoreCircleFormViolation(
                finalMainCandidate,
                decisionCard,
                out var finalCoreCircleViolationReason))
        {
            // Last check before publishing: a line that still breaks the core-circle rule is
            // swapped for the local core-circle fallback, whichever step produced it.
            finalMainCandidate = BuildCoreCircleSafeFallback(decisionCard);
            LiveSyncTestLog.Write(
                "FastAdviceCoreCircleRepair",
                $"reason={LiveSyncTestLog.Clean(finalCoreCircleViolationReason)} fallback={LiveSyncTestLog.Clean(finalMainCandidate)}");
        }

        // Main elapsed time is taken before the teleprompter callback, so it measures when the
        // line was ready rather than when the callback returned.
        var mainElapsedMs = TimeSyncEngine.GetMonotonicRawMs() - started;
        // Local explanation fields are built now so the teleprompter can show complete advice
        // before the auxiliary part arrives; auxiliary values replace them later if they come
        // through.
        var fallbackImmediateBenefit = SelectImmediateBenefitFallback(
            decisionCard,
            recentReminders);
        var fallbackCommercialValue = SelectCommercialValueFallback(
            decisionCard,
            recentReminders);
        var fallbackDeliveryCue = DeliveryCueFallback(decisionCard, recentReminders);
        // The main line is published before awaiting the auxiliary task, so slow directions never
        // hold up the teleprompter.
        if (onTeleprompterReady != null)
        {
            await onTeleprompterReady(new FastCoachPartialAdvice(
                finalMainCandidate,
                mainElapsedMs,
                fallbackImmediateBenefit,
                fallbackCommercialValue,
                fallbackDeliveryCue,
                true));
        }

        // The auxiliary task is awaited only after the main line went out, so here it is waited on
        // in full.
        var auxiliaryResult = await auxiliaryTask;
        // If the auxiliary token was cancelled, this throws after the teleprompter line has been
        // published and before any record is appended.
        auxiliaryCancellationToken.ThrowIfCancellationRequested();
        FastAdvicePartResult? auxiliaryRetry = null;
        // A failed auxiliary request yields empty advice, and the fallback fields fill the gaps
        // below.
        var auxiliary = auxiliaryResult.Success
            ? ParseAuxiliaryAdvice(auxiliaryResult.Content, decisionCard)
            : FastCoachAuxiliaryAdvice.Empty;
        var auxiliaryStatus = auxiliaryResult.Status;
        var auxiliaryError = auxiliaryResult.Error;
        // When directions are expected, a successful reply whose directions are incomplete is
        // downgraded to a parse error and discarded.
        if (auxiliaryRequired
            && auxiliaryResult.Success
            && !ReminderPresentationPolicy.HasCompleteDirections(auxiliary.Directions))
        {
            auxiliaryStatus = "parse_error";
            auxiliaryError = "incomplete_or_invalid_directions";
            auxiliary = FastCoachAuxiliaryAdvice.Empty;
        }
        // Directions that break the card's fact boundary are discarded, and the error is prefixed
        // fact_boundary, which also rules out a repair retry.
        if (auxiliaryStatus == "success"
            && TryGetDirectionFactBoundaryViolation(auxiliary.Directions, decisionCard, out var directionFactViolation))
        {
            auxiliaryStatus = "parse_error";
            auxiliaryError = $"fact_boundary:{directionFactViolation}";
            auxiliary = FastCoachAuxiliaryAdvice.Empty;
        }
        // Only format problems in a successful reply get a repair; a failed request or a
        // fact-boundary violation keeps its status.
        if (auxiliaryRequired
            && auxiliaryResult.Success
            && auxiliaryStatus == "parse_error"
            && !auxiliaryError.StartsWith("fact_boundary:", StringComparison.Ordinal))
        {
            // The repair is linked to the auxiliary attempt source, so it still follows the
            // auxiliary token.
            using var auxiliaryRetryCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                auxiliaryAttemptCancellation.Token);
            // The repair timeout comes from the LIVECOACH_AUXILIARY_PARSE_RETRY_TIMEOUT_MS
            // setting, with 700 and 2500 passed.
            auxiliaryRetryCancellation.CancelAfter(ReadRequestTimeoutMs(
                "LIVECOACH_AUXILIARY_PARSE_RETRY_TIMEOUT_MS",
                DefaultAuxiliaryRetryTimeoutMs,
                700,
                2500));
            // The repair uses a low temperature (0.15), a 256-token cap and a prompt naming the
            // first error.
            auxiliaryRetry = await SendAdvicePartAsync(
                config,
                "auxiliary_parse_retry",
                BuildAuxiliaryRepairSystemPrompt(decisionCard, auxiliaryError),
                auxiliaryContextJson,
                256,
                0.15,
                auxiliaryRetryCancellation.Token);
            var repairedAuxiliary = auxiliaryRetry.Success
                ? ParseAuxiliaryAdvice(auxiliaryRetry.Content, decisionCard)
                : FastCoachAuxiliaryAdvice.Empty;
            // The repair is accepted only with complete directions inside the fact boundary, and
            // the error keeps the first problem, as in
            // "repaired_after:incomplete_or_invalid_directions".
            if (auxiliaryRetry.Success
                && ReminderPresentationPolicy.HasCompleteDirections(repairedAuxiliary.Directions)
                && !TryGetDirectionFactBoundaryViolation(repairedAuxiliary.Directions, decisionCard, out _))
            {
                auxiliary = repairedAuxiliary;
                auxiliaryStatus = "success";
                auxiliaryError = $"repaired_after:{auxiliaryError}";
            }
            else
            {
                // A failed repair leaves no directions, and both errors are kept, each cut to 120
                // characters.
                auxiliary = FastCoachAuxiliaryAdvice.Empty;
                auxiliaryStatus = "parse_error";
                auxiliaryError = $"first={Trim(auxiliaryError, 120)};retry={Trim(auxiliaryRetry.Error, 120)}";
            }
        }

        // Each explanation field takes the auxiliary value first and the local fallback second,
        // through FirstNonEmpty; the main line serves as both the advice and the teleprompter
        // line.
        var parsed = new FastCoachParsedAdvice(
            finalMainCandidate,
            decisionCard.WhyNow,
            Math.Clamp(gateDecision.Score / 100d, 0d, 1d),
            gateDecision.CooldownKey,
            decisionCard.EventLabel,
            true,
            FirstNonEmpty([
                auxiliary.ImmediateBenefit,
                fallbackImmediateBenefit
            ]),
            FirstNonEmpty([
                auxiliary.FollowUpDirection,
                fallbackCommercialValue
            ]),
            FirstNonEmpty([
                auxiliary.DeliveryCue,
                fallbackDeliveryCue
            ]),
            finalMainCandidate);
        // Generic explanation fields are repaired against the card and recent reminders before
        // anything is recorded.
        parsed = RepairGenericExplanationFields(parsed, decisionCard, recentReminders);
        var totalLatencyMs = TimeSyncEngine.GetMonotonicRawMs() - started;
        // Token totals always include the main request and any main retry; auxiliary tokens, with
        // their repair, count only when the auxiliary part ended in success, and null goes in
        // otherwise.
        var totalPromptTokens = SumNullable(
            SumNullable(mainResult.PromptTokens, mainSafetyRetry?.PromptTokens),
            auxiliaryStatus == "success"
                ? SumNullable(auxiliaryResult.PromptTokens, auxiliaryRetry?.PromptTokens)
                : null);
        var totalCompletionTokens = SumNullable(
            SumNullable(mainResult.CompletionTokens, mainSafetyRetry?.CompletionTokens),
            auxiliaryStatus == "success"
                ? SumNullable(auxiliaryResult.CompletionTokens, auxiliaryRetry?.CompletionTokens)
                : null);
        var totalTotalTokens = SumNullable(
            SumNullable(mainResult.TotalTokens, mainSafetyRetry?.TotalTokens),
            auxiliaryStatus == "success"
                ? SumNullable(auxiliaryResult.TotalTokens, auxiliaryRetry?.TotalTokens)
                : null);

        // The raw note keeps each model output and status, showing a main retry's content only
        // when that retry succeeded.
        var raw = JsonSerializer.Serialize(
            new
            {
                mode = "split_main_auxiliary",
                main = mainResult.Content,
                main_safety_retry = mainSafetyRetry?.Success == true ? mainSafetyRetry.Content : "",
                main_safety_retry_status = mainSafetyRetry?.Status ?? "not_needed",
                auxiliary = auxiliaryResult.Success ? auxiliaryResult.Content : "",
                auxiliary_retry = auxiliaryRetry?.Content ?? "",
                auxiliary_retry_status = auxiliaryRetry?.Status ?? "not_needed",
                main_status = mainResult.Status,
                auxiliary_status = auxiliaryStatus,
                auxiliary_error = auxiliaryError
            },
            JsonOptions);
        // The record is built from the parsed advice and then patched below with identity fields
        // and split timings.
        var finalRecord = FastCoachAdviceRecord.CreateSuccess(
            input,
            config,
            timestampMs,
            parsed,
            raw,
            totalPromptTokens,
            totalCompletionTokens,
            totalTotalTokens,
            totalLatencyMs);
        // A record without an input id takes one from the frame timestamp: a frame at 12345 gives
        // "frame:12345" as both input and window id, with a zero-length window. A null frame or a
        // timestamp of 0 or less leaves the id blank.
        if (string.IsNullOrWhiteSpace(finalRecord.InputId) && currentFrame?.TimestampMs > 0)
        {
            var frameInputId = $"frame:{currentFrame.TimestampMs}";
            finalRecord = finalRecord with
            {
                InputId = frameInputId,
                WindowId = frameInputId,
                WindowStartMs = currentFrame.TimestampMs,
                WindowEndMs = currentFrame.TimestampMs
            };
        }
        // The caller's session id is used only when the record has none of its own.
        if (string.IsNullOrWhiteSpace(finalRecord.LiveSessionId)
            && !string.IsNullOrWhiteSpace(currentLiveSessionId))
        {
            finalRecord = finalRecord with { LiveSessionId = currentLiveSessionId };
        }
        // The stored skeleton is rebuilt from the advice actually recorded, which may be a retry
        // or a fallback rather than the first line.
        finalRecord = finalRecord with
        {
            ExpressionSkeleton = BuildMainExpressionSkeleton(finalRecord.Advice, decisionCard),
            Directions = auxiliary.Directions
        };
        // The call is a partial success only when directions were expected and did not arrive in
        // good form; when none were requested, a good main line is a full success.
        finalRecord.Status = auxiliaryRequired && auxiliaryStatus != "success"
            ? "PartialSuccess"
            : "Success";
        finalRecord.OverallStatus = auxiliaryRequired && auxiliaryStatus != "success"
            ? "partial_success"
            : "success";
        finalRecord.MainStatus = mainResult.Status;
        finalRecord.MainError = mainResult.Error;
        finalRecord.MainElapsedMs = mainElapsedMs;
        finalRecord.AuxiliaryStatus = auxiliaryStatus;
        finalRecord.AuxiliaryError = auxiliaryError;
        // Auxiliary time includes the repair attempt when one ran.
        finalRecord.AuxiliaryElapsedMs = auxiliaryRetry == null
            ? auxiliaryResult.LatencyMs
            : auxiliaryResult.LatencyMs + auxiliaryRetry.LatencyMs;
        finalRecord.MainArrivalMs = mainElapsedMs;
        // Direction arrival is set only when directions were accepted, and then equals the total
        // latency, since they are validated last.
        finalRecord.DirectionArrivalMs = auxiliaryStatus == "success"
            ? totalLatencyMs
            : null;
        finalRecord.ReminderTotalAgeMs = totalLatencyMs;
        AppendRecord(finalRecord);

        LiveSyncTestLog.Write(
            "FastAdviceSplitCompleted",
            $"mainMs={mainElapsedMs} auxiliaryMs={auxiliaryResult.LatencyMs} totalMs={totalLatencyMs} auxiliaryStatus={auxiliaryStatus} overall={finalRecord.OverallStatus} tokens={finalRecord.TotalTokens}");
        // The error slot stays empty when the auxiliary part succeeded or was not requested;
        // otherwise it reads auxiliary_, the status, a colon and the error, for example
        // "auxiliary_parse_error:incomplete_or_invalid_directions".
        return new FastCoachAnalyzeStats(
            finalRecord.Status,
            config.Model,
            finalRecord.InputId,
            finalRecord.Advice,
            totalLatencyMs,
            finalRecord.PromptTokens,
            finalRecord.CompletionTokens,
            finalRecord.TotalTokens,
            auxiliaryStatus == "success" || auxiliaryStatus == "not_requested"
                ? ""
                : $"auxiliary_{auxiliaryStatus}:{auxiliaryError}",
            finalRecord.LiveRoomDiagnosis,
            finalRecord.WhyItMatters,
            finalRecord.NextMove,
            finalRecord.TeleprompterLine,
            mainElapsedMs,
            finalRecord.Directions,
            finalRecord.MainStatus,
            finalRecord.MainError,
            finalRecord.MainElapsedMs,
            finalRecord.AuxiliaryStatus,
            finalRecord.AuxiliaryError,
            finalRecord.AuxiliaryElapsedMs,
            finalRecord.MainArrivalMs,
            finalRecord.DirectionArrivalMs,
            finalRecord.ReminderTotalAgeMs);
    }
}
