/*
 * Defines the per-case record that the baseline acceptance runner fills in for one scene run, and
 * a record that bundles what a single probe returns. BaselineCase holds the case's expectations,
 * the actual gate decision, the AI call outcome, timing and token figures, and hashes and
 * timestamps of the run. CloneForRepeat derives a copy for a repeated run of the same case. Export
 * flattens the case into an anonymous object with camelCase names for output, leaving out the
 * runtime snapshots.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveCoachAI.Windows;

internal static partial class BaselineAcceptanceRunner
{
    /// <summary>
    /// Groups one probe's outputs so they can be returned together: the gate decision, the signal
    /// frame, relationship evidence, a timeline of untyped entries, the three snapshots and the
    /// relationship cards.
    /// </summary>
    private sealed record ProbeResult(HighValueSceneGateDecision Decision,
        SignalFrame Frame,
        IReadOnlyList<AudienceRelationshipEvidenceRecord> Evidence,
        IReadOnlyList<object> Timeline,
        ContentFlowSnapshot Flow,
        AnchorSemanticSnapshot Semantic,
        RealtimeSceneSnapshot Scene,
        IReadOnlyCollection<AudienceRelationshipCard> Cards);

    /// <summary>
    /// Mutable public fields rather than properties; the string fields start empty so an unfilled
    /// field exports as an empty string instead of null.
    /// </summary>
    private sealed class BaselineCase
    {
        public string CaseId = "";
        public string SceneName = "";
        public string TriggerType = "";
        public string Variant = "";
        public string ExpectedResult = "";
        /// <summary>
        /// The Actual* trigger fields hold what the gate decided, kept beside the expected values
        /// above so the two can be compared in the export.
        /// </summary>
        public string ActualTriggerType = "";
        public string ActualReason = "";
        public string TargetAudience = "";
        public string CooldownKey = "";
        public string SuppressionMergePreemptionReason = "";
        public string CharacterVisualState = "";
        public string RunError = "";

        /// <summary>
        /// Results of the AI call and of parsing its output; CloneForRepeat clears these for each
        /// repeat.
        /// </summary>
        public string AiStatus = "";
        public string Model = "";
        public string AiRawOutput = "";
        public string ParsedMainReminder = "";
        public string LiveRoomDiagnosis = "";
        public string WhyItMatters = "";
        public string NextMove = "";
        public object? ParsedDirections;

        /// <summary>
        /// Separate status and error for the main reminder and the auxiliary directions, plus an
        /// overall status; all are cleared on repeat.
        /// </summary>
        public string MainStatus = "";
        public string MainError = "";
        public string AuxiliaryStatus = "";
        public string AuxiliaryError = "";
        public string OverallStatus = "";

        public string ExpectedRelationshipLevel = "";
        public string ActualRelationshipLevel = "";

        public string RunKind = "";
        public string FaultMode = "";
        public string ExpectedQuestionMode = "";
        public string QuestionMode = "";
        public string QuestionText = "";
        public string AvailableFacts = "";
        public string RejectionReason = "";
        public string FinalDisplayText = "";
        /// <summary>
        /// Hashes and paths of the source snapshot, runner process and executing assembly, with
        /// build and case start times, tie each exported result to the binary that produced it.
        /// </summary>
        public string SourceSnapshotSha256 = "";
        public string RunnerProcessPath = "";
        public string RunnerProcessSha256 = "";
        public string ExecutingAssemblyPath = "";
        public string ExecutingAssemblySha256 = "";
        public string BuildCompletedAt = "";
        public string CaseStartedAt = "";

        /// <summary>
        /// JsonIgnore keeps these runtime objects out of direct JSON serialization of the case, and
        /// Export does not include them either.
        /// </summary>
        [JsonIgnore]
        public SignalFrame? Frame;
        [JsonIgnore]
        public HighValueSceneGateDecision? Decision;
        [JsonIgnore]
        public ContentFlowSnapshot? Flow;
        [JsonIgnore]
        public AnchorSemanticSnapshot? Semantic;
        [JsonIgnore]
        public RealtimeSceneSnapshot? Scene;

        /// <summary>
        /// Typed as object so any shape of scenario data can be passed straight through to the
        /// export.
        /// </summary>
        public object? RoomBackground;
        public object? SimulatedTimeline;
        public object? RawEvents;
        public object? AudiencePositioning;
        public object? AiStructuredInput;
        public ReminderOpportunityAssessment? OpportunityAssessment;
        public bool ActualShouldTrigger;
        public bool StaleResultDiscarded;
        public bool RelationshipEvidenceComplete;
        public bool ModelCalled;
        public int TriggerScore;
        public int Priority;
        /// <summary>
        /// Null means no count was reported, which differs from a reported count of zero.
        /// </summary>
        public int? PromptTokens, CompletionTokens, TotalTokens;
        public long AiElapsedMs;
        public long MainReminderArrivalMs;
        public long DirectionArrivalMs;
        /// <summary>
        /// Nullable so an unmeasured stage stays distinct from one that took 0 ms.
        /// </summary>
        public long? MainElapsedMs, AuxiliaryElapsedMs, ReminderTotalAgeMs;
        public bool? OverlayFullyDisplayed;

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so reference fields such as RoomBackground, Frame
        /// and OpportunityAssessment are shared with the original. Expectations, inputs,
        /// provenance, the trigger decision fields, QuestionMode, FinalDisplayText, ModelCalled and
        /// CaseStartedAt carry over unchanged. Only the AI output, parse, status, timing, token and
        /// staleness fields are reset below, so the repeat starts with no results of its own.
        /// </summary>
        public BaselineCase CloneForRepeat(string id)
        {
            var clone = (BaselineCase)MemberwiseClone();
            clone.CaseId = id;
            clone.AiStatus = clone.AiRawOutput = clone.ParsedMainReminder = "";
            clone.LiveRoomDiagnosis = clone.WhyItMatters = clone.NextMove = "";
            clone.ParsedDirections = null;
            clone.RunError = "";
            clone.AiElapsedMs = 0;
            clone.MainReminderArrivalMs = 0;
            clone.DirectionArrivalMs = 0;
            // Tokens and stage timings go back to null rather than 0, so a repeat that reports no
            // usage exports null.
            clone.PromptTokens = clone.CompletionTokens = clone.TotalTokens = null;
            clone.MainStatus = clone.MainError = clone.AuxiliaryStatus = clone.AuxiliaryError = clone.OverallStatus = "";
            clone.MainElapsedMs = clone.AuxiliaryElapsedMs = clone.ReminderTotalAgeMs = null;
            clone.StaleResultDiscarded = false;
            clone.OverlayFullyDisplayed = null;
            return clone;
        }

        /// <summary>
        /// Each export name maps to one field, with a few fields used twice: selectedEvidence
        /// carries AiRawOutput, candidateReminder and mainReminder both carry ParsedMainReminder,
        /// and mainReminderDebugArrivalMs repeats MainReminderArrivalMs. Model is exported as
        /// liteModel. The request body summary is written from fixed literals (48, 0.62, 112, 0.2,
        /// "disabled"), not read from any request.
        /// </summary>
        public object Export() => new
        {
            caseId = CaseId, sceneName = SceneName, triggerType = TriggerType, variant = Variant,
            runKind = RunKind, faultMode = FaultMode, modelCalled = ModelCalled,
            sourceSnapshotSha256 = SourceSnapshotSha256, runnerProcessPath = RunnerProcessPath, runnerProcessSha256 = RunnerProcessSha256,
            executingAssemblyPath = ExecutingAssemblyPath, executingAssemblySha256 = ExecutingAssemblySha256,
            buildCompletedAt = BuildCompletedAt, caseStartedAt = CaseStartedAt,
            roomBackground = RoomBackground, simulatedTimeline = SimulatedTimeline,
            rawEvents = RawEvents, audiencePositioning = AudiencePositioning, expectedResult = ExpectedResult,
            expectedRelationshipLevel = ExpectedRelationshipLevel, actualRelationshipLevel = ActualRelationshipLevel,
            relationshipEvidenceComplete = RelationshipEvidenceComplete,
            triggerDecision = new { shouldTrigger = ActualShouldTrigger, triggerType = ActualTriggerType, reason = ActualReason },
            triggerScore = TriggerScore, priority = Priority, targetAudience = TargetAudience,
            suppressionMergePreemptionReason = SuppressionMergePreemptionReason, cooldownKey = CooldownKey,
            opportunityAssessment = OpportunityAssessment,
            aiStructuredInputSummary = AiStructuredInput, rawAiOutput = AiRawOutput,
            questionMode = QuestionMode, expectedQuestionMode = ExpectedQuestionMode, questionText = QuestionText,
            availableFacts = AvailableFacts, selectedEvidence = AiRawOutput, candidateReminder = ParsedMainReminder, rejectionReason = RejectionReason,
            finalDisplayText = FinalDisplayText, mainReminder = ParsedMainReminder,
            liveRoomDiagnosis = LiveRoomDiagnosis, whyItMatters = WhyItMatters, nextMove = NextMove, directions = ParsedDirections,
            characterVisualState = CharacterVisualState,
            mainStatus = MainStatus, mainError = MainError, mainElapsedMs = MainElapsedMs,
            auxiliaryStatus = AuxiliaryStatus, auxiliaryError = AuxiliaryError, auxiliaryElapsedMs = AuxiliaryElapsedMs,
            overallStatus = OverallStatus, mainReminderArrivalMs = MainReminderArrivalMs,
            mainReminderDebugArrivalMs = MainReminderArrivalMs, directionArrivalMs = DirectionArrivalMs,
            reminderTotalAgeMs = ReminderTotalAgeMs,
            staleResultDiscarded = StaleResultDiscarded,
            overlayFullyDisplayed = OverlayFullyDisplayed,
            liteModel = Model,
            chatCompletionsRequestBodySummary = new
            {
                mainMaxTokens = 48,
                temperature = 0.62,
                maxTokens = 112,
                topP = 0.2,
                responseFormatType = "disabled"
            },
            promptTokens = PromptTokens, completionTokens = CompletionTokens, totalTokens = TotalTokens,
            aiElapsedMs = AiElapsedMs, aiStatus = AiStatus, runError = RunError
        };
    }
}
