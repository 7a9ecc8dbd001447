/*
 * Drives a baseline acceptance run from command-line flags: it prepares an output directory,
 * builds a list of case records, and writes them as JSONL along with reports and a manifest. Each
 * "only" flag selects a dedicated suite that adds its cases, writes its outputs and returns early;
 * when several are given, the first match in the fixed check order wins. Without those flags, a
 * first phase probes each selected trigger type per variant, plus the relationship levels, and
 * saves the rows. A second phase runs AI over the matching cases, with optional repeats, and
 * rewrites the JSONL after every call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace LiveCoachAI.Windows
{
    internal static partial class BaselineAcceptanceRunner
    {
        public static async Task<int> RunAsync(string[] args)
        {
            // The default is a "baseline-acceptance" folder under the current directory; resolving
            // it to a full path means every later Path.Combine gives an absolute path.
            var outputDir = Value(args, "--output") ?? Path.Combine(Environment.CurrentDirectory, "baseline-acceptance");
            outputDir = Path.GetFullPath(outputDir);
            Directory.CreateDirectory(outputDir);
            Directory.CreateDirectory(Path.Combine(outputDir, "screenshots"));
            var cases = new List<BaselineCase>();
            var startedAt = DateTimeOffset.Now;
            // A single base timestamp for the whole run; each probe below offsets from it rather
            // than reading the clock again.
            var caseTime = TimeSyncEngine.GetAdjustedTimestampMs("system");
            // Flags must equal the whole argument, ignoring case, so an argument that only
            // contains the flag text does not switch it on.
            var supplementMissing = args.Any(x => x.Equals("--supplement-missing", StringComparison.OrdinalIgnoreCase));
            var hardCasesOnly = args.Any(x => x.Equals("--hard-cases-only", StringComparison.OrdinalIgnoreCase));
            var questionModesOnly = args.Any(x => x.Equals("--question-modes-only", StringComparison.OrdinalIgnoreCase));
            var faultInjectionOnly = args.Any(x => x.Equals("--fault-injection-only", StringComparison.OrdinalIgnoreCase));
            var fourthOpenBoundaryOnly = args.Any(x => x.Equals("--fourth-open-boundary-only", StringComparison.OrdinalIgnoreCase));
            var fourthDirectionsOnly = args.Any(x => x.Equals("--fourth-directions-only", StringComparison.OrdinalIgnoreCase));
            var fourthContextFaultsOnly = args.Any(x => x.Equals("--fourth-context-faults-only", StringComparison.OrdinalIgnoreCase));
            var fifthSmallOnly = args.Any(x => x.Equals("--fifth-small-only", StringComparison.OrdinalIgnoreCase));
            var sixthSmallOnly = args.Any(x => x.Equals("--sixth-small-only", StringComparison.OrdinalIgnoreCase));
            var sixthStabilityOnly = args.Any(x => x.Equals("--sixth-stability-only", StringComparison.OrdinalIgnoreCase));
            var modelBenchmark15 = args.Any(x => x.Equals("--model-benchmark-15", StringComparison.OrdinalIgnoreCase));
            var currentValueGate = args.Any(x => x.Equals("--current-value-gate", StringComparison.OrdinalIgnoreCase));
            var strictNoRepeat = args.Any(x => x.Equals("--no-repeat", StringComparison.OrdinalIgnoreCase));
            var triggerFilter = Value(args, "--trigger");
            var variant = Value(args, "--variant");
            var caseSuffix = Value(args, "--case-suffix") ?? "";
            var aiAllPassed = args.Any(x => x.Equals("--ai-all-passed", StringComparison.OrdinalIgnoreCase));
            // This is 0 when --real-repeats is missing or not an integer, and 0 means "not set"
            // for the defaults below; any parsed value is clamped to 1..5, so "9" becomes 5 and
            // "0" becomes 1.
            var realRepeat = int.TryParse(
                Value(args, "--real-repeats"),
                out var parsedRealRepeats)
                ? Math.Clamp(parsedRealRepeats, 1, 5)
                : 0;
            // The order of these checks sets precedence among the suite flags; the benchmark is
            // checked first, so it wins over every other suite.
            if (modelBenchmark15)
            {
                // Without --real-repeats, the benchmark runs each case 3 times.
                await AddModelBenchmark15Cases(
                    cases,
                    outputDir,
                    caseTime,
                    realRepeat > 0 ? realRepeat : 3,
                    currentValueGate);
                await WriteJsonl(Path.Combine(outputDir, "baseline_cases.jsonl"), cases);
                await WriteModelBenchmarkManifest(outputDir, cases, startedAt);
                // The benchmark is the only path here that can fail the exit code: it returns 2 if
                // any case ends outside success, partial_success or suppressed.
                return cases.All(item => item.OverallStatus is "success" or "partial_success" or "suppressed") ? 0 : 2;
            }
            if (sixthSmallOnly)
            {
                // This suite, like each suite below, always returns 0 whatever its cases report.
                await AddSixthSmallCases(cases, outputDir, caseTime);
                await WriteReports(outputDir, cases, startedAt);
                await WriteRunManifest(outputDir, cases, startedAt);
                await WriteJsonl(Path.Combine(outputDir, "baseline_cases.jsonl"), cases);
                return 0;
            }
            if (sixthStabilityOnly)
            {
                await AddSixthStabilityCases(cases, outputDir, caseTime);
                await WriteReports(outputDir, cases, startedAt);
                await WriteRunManifest(outputDir, cases, startedAt);
                await WriteJsonl(Path.Combine(outputDir, "baseline_cases.jsonl"), cases);
                return 0;
            }
            if (fifthSmallOnly)
            {
                await AddFifthSmallCases(cases, outputDir, caseTime);
                await WriteReports(outputDir, cases, startedAt);
                await WriteRunManifest(outputDir, cases, startedAt);
                await WriteJsonl(Path.Combine(outputDir, "baseline_cases.jsonl"), cases);
                return 0;
            }
            if (fourthOpenBoundaryOnly)
            {
                await AddFourthOpenBoundaryCases(cases, outputDir, caseTime);
                await WriteReports(outputDir, cases, startedAt);
                await WriteRunManifest(outputDir, cases, startedAt);
                await WriteJsonl(Path.Combine(outputDir, "baseline_cases.jsonl"), cases);
                return 0;
            }
            if (fourthDirectionsOnly)
            {
                await AddFourthDirectionCases(cases, outputDir, caseTime, Value(args, "--fourth-direction-category"));
                await WriteReports(outputDir, cases, startedAt);
                await WriteRunManifest(outputDir, cases, startedAt);
                await WriteJsonl(Path.Combine(outputDir, "baseline_cases.jsonl"), cases);
                return 0;
            }
            if (fourthContextFaultsOnly)
            {
                await AddFourthContextFaultCases(cases, outputDir, caseTime);
                await WriteReports(outputDir, cases, startedAt);
                await WriteRunManifest(outputDir, cases, startedAt);
                await WriteJsonl(Path.Combine(outputDir, "baseline_cases.jsonl"), cases);
                return 0;
            }
            if (questionModesOnly)
            {
                // Question modes run at least 3 times: with no --real-repeats this gives 3, and
                // "--real-repeats 5" gives 5.
                await AddQuestionModeCases(cases, outputDir, caseTime, Math.Max(3, realRepeat));
                await WriteReports(outputDir, cases, startedAt);
                await WriteRunManifest(outputDir, cases, startedAt);
                await WriteJsonl(Path.Combine(outputDir, "baseline_cases.jsonl"), cases);
                return 0;
            }
            if (faultInjectionOnly)
            {
                await AddFaultInjectionCases(cases, outputDir, caseTime);
                await WriteReports(outputDir, cases, startedAt);
                await WriteRunManifest(outputDir, cases, startedAt);
                await WriteJsonl(Path.Combine(outputDir, "baseline_cases.jsonl"), cases);
                return 0;
            }
            // --supplement-missing takes precedence over --hard-cases-only and narrows the list to
            // four fixed types; otherwise hard-cases-only keeps the high-risk types, and with
            // neither flag every trigger type is used.
            var types = supplementMissing
                ? TriggerTypes.Where(x => x is "high_potential_viewer_conversation" or "low_density_audience_opportunity" or "core_audience_circle_active" or "audience_relationship_step").ToArray()
                : hardCasesOnly
                    ? TriggerTypes.Where(IsHighRisk).ToArray()
                    : TriggerTypes;
            // The trigger filter narrows the base selection further, so under --supplement-missing
            // a filter naming none of the four types leaves no types.
            if (!string.IsNullOrWhiteSpace(triggerFilter))
                types = types.Where(x => HasTriggerFilter(triggerFilter, x)).ToArray();
            // A --variant value is used alone and upper-cased, so "b" runs only "B"; the value is
            // not checked against A, B or C.
            var variants = string.IsNullOrWhiteSpace(variant) ? new[] { "A", "B", "C" } : [variant.ToUpperInvariant()];
            foreach (var type in types)
            {
                foreach (var currentVariant in variants)
                {
                    // For example, type "link_mic_round_gap", variant B, --supplement-missing and
                    // suffix "_x" give "link_mic_round_gap__b__supplement_x".
                    var caseId = $"{type}__{currentVariant.ToLowerInvariant()}{(supplementMissing ? "__supplement" : "")}{caseSuffix}";
                    // Variant C expects the trigger to be suppressed or preempted, except for the
                    // two listed types, where the trigger type itself is still expected.
                    var expectedOverall = currentVariant == "C" && type is not "accumulated_high_value_gift" and not "link_mic_round_gap"
                        ? "suppressed_or_preempted"
                        : type;
                    // Probes are spaced 300,000 ms apart by the current case count, so the third
                    // case (Count 2) gets caseTime + 600,000; the long literal keeps the product
                    // in 64-bit arithmetic.
                    var probe = Probe(type, currentVariant, caseTime + cases.Count * 300_000L, caseId);
                    var row = CreateRecord(caseId, type, currentVariant, expectedOverall, probe);
                    cases.Add(row);
                    Console.WriteLine($"GATE|{caseId}|expected={expectedOverall}|actual={row.ActualTriggerType}|trigger={row.ActualShouldTrigger}");
                }
            }
            // Relationship cases are skipped under --hard-cases-only and are built only when there
            // is no filter or the filter equals audience_relationship_step exactly; this is an
            // exact test, not HasTriggerFilter.
            if (!hardCasesOnly && (string.IsNullOrWhiteSpace(triggerFilter) || triggerFilter.Equals("audience_relationship_step", StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var level in new[] { "R1", "R2", "R3", "R4", "R5" })
                {
                    var caseId = $"audience_relationship_step__{level.ToLowerInvariant()}{(supplementMissing ? "__supplement" : "")}{caseSuffix}";
                    var probe = ProbeRelationshipLevel(
                        level,
                        caseTime + cases.Count * 300_000L,
                        caseId);
                    var row = CreateRecord(caseId, "audience_relationship_step", level, $"relationship_state:{level}", probe);
                    row.ExpectedRelationshipLevel = level;
                    // The actual level comes from the card whose DisplayName matches that literal
                    // exactly, and is "missing" when no such card exists.
                    row.ActualRelationshipLevel = probe.Cards.FirstOrDefault(item =>
                        string.Equals(item.DisplayName, "小暖", StringComparison.Ordinal))?.RelationshipLevel.ToString() ?? "missing";
                    // Evidence counts as complete only when the expected and actual level strings
                    // match ordinally, so "missing" never passes.
                    row.RelationshipEvidenceComplete =
                        string.Equals(row.ExpectedRelationshipLevel, row.ActualRelationshipLevel, StringComparison.Ordinal);
                    cases.Add(row);
                }
                {
                    // This case runs as R2 in high-load all-only mode; it expects the trigger type
                    // itself and leaves the relationship level fields unset.
                    var caseId = $"audience_relationship_step__high_load_room_topic{(supplementMissing ? "__supplement" : "")}{caseSuffix}";
                    var probe = ProbeRelationshipLevel(
                        "R2",
                        caseTime + cases.Count * 300_000L,
                        caseId,
                        highLoadAllOnly: true);
                    cases.Add(CreateRecord(
                        caseId,
                        "audience_relationship_step",
                        "高负荷全场话题",
                        "audience_relationship_step",
                        probe));
                }
            }
            var jsonlPath = Path.Combine(outputDir, "baseline_cases.jsonl");
            // Phase-one rows are saved before any AI call, so the probe results survive even if
            // the AI phase fails.
            await WriteJsonl(jsonlPath, cases);
            Console.WriteLine($"PHASE1_DONE|cases={cases.Count}|path={jsonlPath}");

            // The AI filter goes through HasTriggerFilter like the case filter above, so every case
            // built for a filter gets its AI run.
            var aiCandidates = cases.Where(item => string.IsNullOrWhiteSpace(triggerFilter) || HasTriggerFilter(triggerFilter, item.TriggerType)).ToArray();
            foreach (var item in aiCandidates)
            {
                // The JSONL is rewritten after every AI call, so an interrupted run keeps each
                // result finished so far.
                await RunAiAsync(item, outputDir, currentValueGate);
                await WriteJsonl(jsonlPath, cases);
                Console.WriteLine($"AI|{item.CaseId}|status={item.AiStatus}|model={item.Model}|tokens={item.TotalTokens}|ms={item.AiElapsedMs}");
                // An explicit --real-repeats count wins. Otherwise a case runs once when it is
                // allowed no repeat (--no-repeat, or not high risk) and it is not a
                // relationship-level case under --ai-all-passed. Any other case runs twice, for
                // example a high-risk type without --no-repeat.
                var repeatTotal = realRepeat > 0 ? realRepeat : (strictNoRepeat || !IsHighRisk(item.TriggerType)) && (!aiAllPassed || string.IsNullOrWhiteSpace(item.ExpectedRelationshipLevel)) ? 1 : 2;
                // The count starts at 2 because the original run is the first. Repeats are
                // appended to cases while the loop walks the aiCandidates array built earlier, so
                // repeats never become candidates themselves.
                for (var repeatIndex = 2; repeatIndex <= repeatTotal; repeatIndex++)
                {
                    var repeat = item.CloneForRepeat($"{item.CaseId}__repeat{repeatIndex}");
                    cases.Add(repeat);
                    await RunAiAsync(repeat, outputDir, currentValueGate);
                    await WriteJsonl(jsonlPath, cases);
                    Console.WriteLine($"AI|{repeat.CaseId}|status={repeat.AiStatus}|model={repeat.Model}|tokens={repeat.TotalTokens}|ms={repeat.AiElapsedMs}");
                }
            }
            // This final write runs after every repeat, so the reports, manifest and JSONL cover
            // all original and repeated cases.
            await WriteReports(outputDir, cases, startedAt);
            await WriteRunManifest(outputDir, cases, startedAt);
            await WriteJsonl(jsonlPath, cases);
            // The ai count includes every case whose AiStatus was filled in, repeats included.
            Console.WriteLine($"BASELINE_DONE|cases={cases.Count}|ai={cases.Count(x => !string.IsNullOrWhiteSpace(x.AiStatus))}|output={outputDir}");
            return 0;
        }
    }
}
