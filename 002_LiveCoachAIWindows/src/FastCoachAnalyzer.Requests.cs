/*
 * Sends the analyzer's model requests and turns a value-gate decision into one published reminder.
 * SendChatAsync posts one chat completion and folds every outcome, including exceptions, into a
 * FastAdvicePartResult. SendAdvicePartAsync sits in front of it and, when AcceptanceFault names
 * the part, returns a canned failure or reply without sending anything. The policy and hedge
 * wrappers bound those calls with linked cancellation sources. AnalyzeValueGatedStrategyAsync may
 * ask for a main line and otherwise uses the assessment's cue. It then awaits the teleprompter
 * callback, appends one record and returns stats built from that record.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal sealed partial class FastCoachAnalyzer
{
    /// <summary>
    /// Output token cap for each auxiliary request; both legs of the hedged auxiliary send use it.
    /// </summary>
    private const int AuxiliaryMaxOutputTokens = 320;

    /// <summary>
    /// One OpenAI-style chat completion on the Ark endpoint. Never throws: a cancelled or timed out
    /// request is "timeout", an unreadable answer "parse_error", anything else "request_error".
    /// </summary>
    internal static async Task<FastAdvicePartResult> SendChatAsync(
        DoubaoBehaviorConfig config,
        string model,
        string systemPrompt,
        string userContent,
        int maxOutputTokens,
        double temperature,
        CancellationToken cancellationToken)
    {
        // Time is taken from the monotonic raw clock, so every result, failures included, carries
        // the time since entry rather than a wall-clock difference.
        var started = TimeSyncEngine.GetMonotonicRawMs();
        long Elapsed() => TimeSyncEngine.GetMonotonicRawMs() - started;
        // answered becomes true only after a 2xx body has arrived, so the general catch can tell a
        // body that failed to parse (parse_error) from a request that failed before or during
        // sending (request_error).
        var answered = false;
        try
        {
            // TrimEnd keeps exactly one slash between base and path, so a BaseUrl with or without
            // a trailing slash gives the same target.
            var target = new Uri(config.BaseUrl.TrimEnd('/') + "/chat/completions");
            // The body carries a system and a user message, the token cap, the temperature and a
            // thinking object whose type is disabled; the field names come from the anonymous type
            // as serialized with the class's JsonOptions.
            var body = JsonSerializer.Serialize(
                new
                {
                    model,
                    messages = new[] { new { role = "system", content = systemPrompt }, new { role = "user", content = userContent } },
                    max_tokens = maxOutputTokens,
                    temperature,
                    thinking = new { type = "disabled" }
                },
                JsonOptions);
            using var request = new HttpRequestMessage(HttpMethod.Post, target)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.ApiKey);
            // The client comes from AnalysisHttpClientFactory for this target, with a 60-second
            // argument; the caller's token also bounds the send, and its cancellation lands in the
            // OperationCanceledException branch as timeout.
            using var response = await AnalysisHttpClientFactory.GetForTarget(target, TimeSpan.FromSeconds(60))
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A non-2xx status is a request_error whose detail is "http_" plus the numeric code,
            // then the body passed through Trim with 160; answered stays false.
            if (!response.IsSuccessStatusCode)
            {
                return FastAdvicePartResult.Failed("request_error", Elapsed(), $"http_{(int)response.StatusCode}:{Trim(text, 160)}");
            }

            answered = true;
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // Only choices[0].message.content is read. A missing property or an empty choices
            // array throws, and the catch reports that as parse_error because answered is already
            // true. A JSON null content becomes an empty string.
            var content = root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
            // Usage counts are optional: a missing usage object, a missing field or a value that
            // is not an Int32 gives null instead of failing the call.
            int? Usage(string name) => root.TryGetProperty("usage", out var usage)
                && usage.TryGetProperty(name, out var value)
                && value.TryGetInt32(out var count)
                    ? count
                    : null;
            return new FastAdvicePartResult(true, "success", content, Elapsed(), Usage("prompt_tokens"), Usage("completion_tokens"), Usage("total_tokens"), "");
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation and the wrappers' CancelAfter budgets both arrive here, so both
            // are reported as timeout.
            return FastAdvicePartResult.Failed("timeout", Elapsed(), "request_timeout");
        }
        catch (Exception exception)
        {
            return FastAdvicePartResult.Failed(answered ? "parse_error" : "request_error", Elapsed(), Trim(exception.Message, 200));
        }
    }

    /// <summary>
    /// One named part of a reminder. LIVECOACH_ACCEPTANCE_FAULT replaces the named part with the
    /// injected failure and sends nothing for it.
    /// </summary>
    private static async Task<FastAdvicePartResult> SendAdvicePartAsync(
        DoubaoBehaviorConfig config,
        string partName,
        string systemPrompt,
        string userContextJson,
        int maxOutputTokens,
        double temperature,
        CancellationToken cancellationToken)
    {
        // Faults are matched per part. "main" matches any partName that starts with it, while
        // auxiliary matches only the exact name "auxiliary".
        var fault = AcceptanceFault;
        var main = partName.StartsWith("main", StringComparison.Ordinal);
        var auxiliary = partName == "auxiliary";
        if ((main && fault == "main_timeout") || (auxiliary && fault == "auxiliary_timeout"))
        {
            // An injected timeout reports 0 ms elapsed, and no request is made.
            return FastAdvicePartResult.Failed("timeout", 0, "acceptance_fault:" + fault);
        }

        // A parse fault returns success with the body "{}" and leaves it to the caller's parsing
        // to reject. auxiliary_parse_persistent also covers the part named auxiliary_parse_retry,
        // so a retry under that name gets the same empty answer.
        if ((main && fault == "main_parse_error")
            || (auxiliary && fault is "auxiliary_parse_error" or "auxiliary_parse_persistent")
            || (partName == "auxiliary_parse_retry" && fault == "auxiliary_parse_persistent"))
        {
            return new FastAdvicePartResult(true, "success", "{}", 0, null, null, null, "");
        }

        // Under auxiliary_fact_violation the part returns a fixed, well-formed one-direction
        // answer with rank 1 instead of calling the model.
        if (auxiliary && fault == "auxiliary_fact_violation")
        {
            return new FastAdvicePartResult(
                true,
                "success",
                """{"directions":[{"direction_type":"one_to_one","applicable_when":"对方还在","action_text":"点名回应","example_text":"LV99的老粉刚送了999个火箭","rank":1}]}""",
                0, null, null, null, "");
        }

        // With no matching fault the real request is sent with config.Model; past this point
        // partName plays no further role.
        return await SendChatAsync(config, config.Model, systemPrompt, userContextJson, maxOutputTokens, temperature, cancellationToken);
    }

    /// <summary>
    /// A part bounded by its own timeout. Every caller passes allowFlashEscalation false, so a
    /// failed part is not sent again here.
    /// </summary>
    private static async Task<FastAdvicePartResult> SendAdvicePartWithPolicyAsync(
        DoubaoBehaviorConfig config,
        string partName,
        string systemPrompt,
        string userContextJson,
        int maxOutputTokens,
        double temperature,
        int timeoutMs,
        bool allowFlashEscalation,
        CancellationToken cancellationToken)
    {
        // The linked source ends the attempt at whichever comes first, the caller's token or
        // timeoutMs; disposing it when the method returns releases its timer.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attempt.CancelAfter(timeoutMs);
        return await SendAdvicePartAsync(config, partName, systemPrompt, userContextJson, maxOutputTokens, temperature, attempt.Token);
    }

    /// <summary>
    /// The auxiliary request, hedged: when the first answer has not come by half the budget, a
    /// second identical request races it and the first usable answer wins.
    /// </summary>
    private static async Task<FastAdvicePartResult> SendAuxiliaryAdviceWithLatencyHedgeAsync(
        DoubaoBehaviorConfig config,
        string systemPrompt,
        string auxiliaryContextJson,
        ReminderDecisionCard decisionCard,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        // One budget covers both legs. When it expires both requests are cancelled together, and
        // cancelling it after a usable winner stops the slower leg.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(timeoutMs);
        Task<FastAdvicePartResult> Send() => SendAdvicePartAsync(
            config, "auxiliary", systemPrompt, auxiliaryContextJson, AuxiliaryMaxOutputTokens, 0.5, budget.Token);
        // A result is usable only when it succeeded and its parsed directions pass
        // HasCompleteDirections; success alone is not enough.
        bool Usable(FastAdvicePartResult result) => result.Success
            && ReminderPresentationPolicy.HasCompleteDirections(ParseAuxiliaryAdvice(result.Content, decisionCard).Directions);

        var first = Send();
        // The hedge fires at half the budget, at least 1 ms. With timeoutMs 3000 the second
        // request starts at 1500 ms if the first has not returned. The delay uses the budget
        // token, so it ends early when the budget or caller cancels.
        var hedgeDelay = Task.Delay(Math.Max(1, timeoutMs / 2), budget.Token);
        // The first result is returned as it is, with no second request, when it came back first
        // or when cancellation happened meanwhile.
        if (await Task.WhenAny(first, hedgeDelay) == first || budget.IsCancellationRequested)
        {
            return await first;
        }

        var second = Send();
        // The leg that finishes first is checked first. The shown send paths return a result
        // rather than throw, so awaiting the finished task yields a value.
        var done = await Task.WhenAny(first, second);
        var winner = await done;
        if (Usable(winner))
        {
            budget.Cancel();
            return winner;
        }

        // An unusable first finisher waits for the other leg. When both are unusable, the first
        // finisher's result is returned, so its error is the one reported.
        var other = await (done == first ? second : first);
        return Usable(other) ? other : winner;
    }

    /// <summary>
    /// Turns a faulted or cancelled part task into a failed result with 0 ms elapsed, so a caller
    /// awaiting several parts gets a result from each instead of an exception.
    /// </summary>
    private static async Task<FastAdvicePartResult> ObservePartTaskAsync(Task<FastAdvicePartResult> task)
    {
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return FastAdvicePartResult.Failed("timeout", 0, "cancelled");
        }
        catch (Exception exception)
        {
            return FastAdvicePartResult.Failed("request_error", 0, Trim(exception.Message, 200));
        }
    }

    /// <summary>
    /// The value gate already decided what to do. The model only words the line when the
    /// assessment asks for one; otherwise, or when that line is unusable, the assessment's own
    /// cue is shown and the main status is "safe_fallback".
    /// </summary>
    private async Task<FastCoachAnalyzeStats> AnalyzeValueGatedStrategyAsync(
        AiAnalysisInput? input,
        SignalFrame? currentFrame,
        DoubaoBehaviorConfig config,
        long timestampMs,
        long started,
        HighValueSceneGateDecision gateDecision,
        ReminderDecisionCard decisionCard,
        ReminderOpportunityAssessment opportunity,
        string mainContextJson,
        IReadOnlyList<RecentReminderReference> recentReminders,
        string? currentLiveSessionId,
        Func<FastCoachPartialAdvice, Task>? onTeleprompterReady,
        CancellationToken cancellationToken)
    {
        // modelResult stays null when no line is requested; later reads go through ?. or happen
        // only when the model line succeeded.
        FastAdvicePartResult? modelResult = null;
        var line = "";
        var mainStatus = "safe_fallback";
        // The default error records why no model line exists: the config is not usable (local
        // rules only), or the assessment did not ask for an optional line.
        var mainError = config.IsUsable ? "optional_line_not_requested" : "local_rules_only";
        if (config.IsUsable && opportunity.ShouldGenerateOptionalLine)
        {
            // The budget is the value from ReadRequestTimeoutMs for LIVECOACH_MAIN_TIMEOUT_MS
            // minus MainPublishReserveMs, floored at 1000 ms. For example, a 2500 ms read with a
            // 1200 ms reserve would give 1300 ms, and any read at or below reserve plus 1000 gives
            // 1000 ms.
            var timeoutMs = Math.Max(1000, ReadRequestTimeoutMs("LIVECOACH_MAIN_TIMEOUT_MS", DefaultMainRequestTimeoutMs, 2000, DefaultMainRequestTimeoutMs) - MainPublishReserveMs);
            // The main request allows 96 output tokens at temperature 0.62 and is not sent again
            // on failure.
            modelResult = await SendAdvicePartWithPolicyAsync(
                config, "main", BuildMainReminderSystemPrompt(decisionCard), mainContextJson, 96, 0.62, timeoutMs, false, cancellationToken);
            // The candidate must pass TryGetUsableMainCandidate and must not break the core-circle
            // form check. Otherwise mainError becomes the model's error, or "unusable_line" when
            // it reported none, and the fallback below runs.
            if (TryGetUsableMainCandidate(modelResult, decisionCard, out var candidate)
                && !TryGetCoreCircleFormViolation(candidate, decisionCard, out _))
            {
                line = candidate;
                mainStatus = "success";
                mainError = "";
            }
            else
            {
                mainError = FirstNonEmpty(modelResult.Error, "unusable_line");
            }
        }

        if (line.Length == 0)
        {
            // The fallback uses DisplayCue, else ActionPlan, but only if it is 1 to 90 characters
            // long and passes the fact-boundary check. Otherwise it uses the line from
            // TryBuildHighRiskSafeFallback, and failing that an empty string.
            var cue = FirstNonEmpty(opportunity.DisplayCue, opportunity.ActionPlan);
            line = cue.Length > 0 && cue.Length <= 90 && !TryGetFactBoundaryViolation(cue, decisionCard, out _)
                ? cue
                : TryBuildHighRiskSafeFallback(decisionCard, out var safe) ? safe : "";
        }

        var latencyMs = TimeSyncEngine.GetMonotonicRawMs() - started;
        // With no line from any source, a failure record is appended and nothing reaches the
        // teleprompter.
        if (line.Length == 0)
        {
            AppendRecord(FastCoachAdviceRecord.CreateFailure(input, config, timestampMs, "value_gate_without_line", latencyMs));
            return FastCoachAnalyzeStats.Failed(config.Model, input?.InputId ?? "", "value_gate_without_line", latencyMs);
        }

        // Diagnosis and why-it-matters prefer the assessment's Insight and Goal, fall back to
        // card-based text, and are passed through Trim with 42 and 54.
        var diagnosis = Trim(FirstNonEmpty(opportunity.Insight, SelectImmediateBenefitFallback(decisionCard, recentReminders)), 42);
        var whyItMatters = Trim(FirstNonEmpty(opportunity.Goal, SelectCommercialValueFallback(decisionCard, recentReminders)), 54);
        var nextMove = DeliveryCueFallback(decisionCard, recentReminders);
        if (onTeleprompterReady != null)
        {
            // The callback is awaited before the record is written, so a slow callback delays the
            // record and an exception from it propagates before any record is appended.
            await onTeleprompterReady(new FastCoachPartialAdvice(line, latencyMs, diagnosis, whyItMatters, nextMove, false));
        }

        var succeeded = mainStatus == "success";
        // Confidence is the gate score divided by 100 and clamped to 0..1: 92 gives 0.92, and
        // anything above 100 gives 1.
        var parsed = new FastCoachParsedAdvice(
            line, decisionCard.WhyNow, Math.Clamp(gateDecision.Score / 100d, 0d, 1d), gateDecision.CooldownKey,
            decisionCard.EventLabel, true, diagnosis, whyItMatters, nextMove, line);
        // A frame-based id is built only when there is no input and the frame has a positive
        // timestamp, for example "frame:1700". It then fills InputId and WindowId.
        var frameId = currentFrame?.TimestampMs > 0 && input == null ? $"frame:{currentFrame.TimestampMs}" : "";
        // Token counts are recorded only when the model line was used, so a fallback line records
        // none even after a model call. The with block marks the record Success or PartialSuccess,
        // and auxiliary as not requested, because this path sends no auxiliary request.
        var record = FastCoachAdviceRecord.CreateSuccess(
            input, config, timestampMs, parsed,
            JsonSerializer.Serialize(
                new { mode = "value_gated_strategy", opportunity = opportunity.ToPromptPayload(), main_status = mainStatus, main_content = modelResult?.Content ?? "" },
                JsonOptions),
            succeeded ? modelResult!.PromptTokens : null,
            succeeded ? modelResult!.CompletionTokens : null,
            succeeded ? modelResult!.TotalTokens : null,
            latencyMs) with
        {
            Status = succeeded ? "Success" : "PartialSuccess",
            OverallStatus = succeeded ? "success" : "partial_success",
            MainStatus = mainStatus,
            MainError = mainError,
            MainElapsedMs = latencyMs,
            AuxiliaryStatus = "not_requested",
            AuxiliaryElapsedMs = 0,
            MainArrivalMs = latencyMs,
            ReminderTotalAgeMs = latencyMs,
            InputId = FirstNonEmpty(input?.InputId, frameId),
            WindowId = FirstNonEmpty(input?.WindowId, frameId),
            LiveSessionId = FirstNonEmpty(input?.LiveMetrics.LiveSessionId, currentLiveSessionId),
            ExpressionSkeleton = BuildMainExpressionSkeleton(line, decisionCard)
        };
        AppendRecord(record);
        LiveSyncTestLog.Write("FastAdviceValueGated", $"event={LiveSyncTestLog.Clean(decisionCard.EventType)} main={mainStatus} latencyMs={latencyMs}");
        // The stats mirror the record. The error field is "status:error" for a fallback line and
        // empty on success, and the direction list is always empty.
        return new FastCoachAnalyzeStats(
            record.Status, config.Model, record.InputId, line, latencyMs,
            record.PromptTokens, record.CompletionTokens, record.TotalTokens,
            succeeded ? "" : $"{mainStatus}:{mainError}",
            diagnosis, whyItMatters, nextMove, line, latencyMs,
            Array.Empty<ReminderDirectionPayload>(),
            record.MainStatus, record.MainError, latencyMs,
            record.AuxiliaryStatus, "", 0L, latencyMs, null, latencyMs);
    }
}
