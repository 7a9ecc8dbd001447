/*
 * Builds a fixed set of fifteen benchmark scenarios, each paired with a probe result taken at its
 * own staggered timestamp. It turns each scenario into a baseline record and runs the AI pass on
 * it the requested number of times, adding every run to the caller's records list. After each run
 * the whole list is rewritten to baseline_cases.jsonl and a pipe-delimited progress line is
 * printed, so results written so far stay on disk if the benchmark stops early. Relationship-step
 * cases also check the relationship level on one named card against the expected step.
 */
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal static partial class BaselineAcceptanceRunner
{
    private static async Task RunRealModelBenchmarkCasesAsync(
        long baseNow,
        string output,
        bool currentValueGate,
        List<BaselineCase> records,
        int repeats)
    {
        // Scenario definitions are collected first and run afterwards, so every probe is built
        // before any AI call starts.
        List<(string CaseName, string JudgmentScenario, string Step, string ExpectedRelationshipLevel, ProbeResult Probe)> definitions = [];
        long offset = 0;
        // The probe argument is evaluated before this runs, so each probe sees the current offset
        // and the next one sees it 30,000 later: the first case uses baseNow, the second baseNow +
        // 30,000, and s08 uses baseNow + 210,000.
        void AddDefinition(
            string caseId,
            string judgmentScenarioId,
            string step,
            ProbeResult probe,
            string expectedRelationshipLevel = "")
        {
            definitions.Add((caseId, judgmentScenarioId, step, expectedRelationshipLevel, probe));
            offset += 30_000;
        }

        AddDefinition(
            "s01_high_value_question",
            "high_value_question",
            "A",
            Probe(
                "high_value_question",
                "A",
                baseNow + offset,
                "s01_high_value_question"));
        AddDefinition(
            "s02_high_potential_conversation",
            "high_potential_viewer_conversation",
            "A",
            Probe(
                "high_potential_viewer_conversation",
                "A",
                baseNow + offset,
                "s02_high_potential_conversation"));
        AddDefinition(
            "s03_gift_with_comment",
            "gift_with_high_value_comment",
            "A",
            Probe(
                "gift_with_high_value_comment",
                "A",
                baseNow + offset,
                "s03_gift_with_comment"));
        AddDefinition(
            "s04_silent_rank_support",
            "hidden_high_value_gift",
            "A",
            Probe(
                "hidden_high_value_gift",
                "A",
                baseNow + offset,
                "s04_silent_rank_support"));
        AddDefinition(
            "s05_core_fan_departure",
            "core_fan_departure",
            "A",
            Probe(
                "core_fan_departure",
                "A",
                baseNow + offset,
                "s05_core_fan_departure"));
        AddDefinition(
            "s06_small_room_emotion",
            "small_room_emotional_connection",
            "A",
            Probe(
                "small_room_emotional_connection",
                "A",
                baseNow + offset,
                "s06_small_room_emotion"));
        AddDefinition(
            "s07_solo_content_void",
            "solo_content_void",
            "A",
            Probe(
                "solo_content_void",
                "A",
                baseNow + offset,
                "s07_solo_content_void"));
        AddDefinition(
            "s08_content_continuation",
            "content_continuation",
            "A",
            Probe(
                "content_continuation",
                "A",
                baseNow + offset,
                "s08_content_continuation"));

        // After the eight step-A cases the list holds 8 entries, so these ids come out as
        // s09_relationship_r1 through s13_relationship_r5, which the hard-coded s14 and s15 ids
        // below assume. Adding a case before this loop shifts the numbering. The expected
        // relationship level is the step string itself.
        foreach (string step in new[] { "R1", "R2", "R3", "R4", "R5" })
        {
            // The "00" format zero-pads the count, so a count of 8 plus one gives "s09".
            string caseId = $"s{definitions.Count + 1:00}_relationship_{step.ToLowerInvariant()}";
            AddDefinition(
                caseId,
                "audience_relationship_step",
                step,
                ProbeRelationshipLevel(
                    step,
                    baseNow + offset,
                    caseId,
                    highLoadAllOnly: false,
                    finalHighLoad: false),
                expectedRelationshipLevel: step);
        }

        AddDefinition(
            "s14_pk_high_load_gift",
            "accumulated_high_value_gift",
            "C",
            Probe(
                "accumulated_high_value_gift",
                "C",
                baseNow + offset,
                "s14_pk_high_load_gift"));
        AddDefinition(
            "s15_link_mic_gap",
            "link_mic_round_gap",
            "C",
            Probe(
                "link_mic_round_gap",
                "C",
                baseNow + offset,
                "s15_link_mic_gap"));

        string casesPath = Path.Combine(output, "baseline_cases.jsonl");
        foreach ((
            string caseName,
            string judgmentScenario,
            string step,
            string expectedRelationshipLevel,
            ProbeResult probe) in definitions)
        {
            // The scenario id is passed in two argument positions. The first run takes the __run1
            // suffix that the repeat loop would otherwise assign.
            BaselineCase baseCase = CreateRecord(
                $"{caseName}__run1",
                judgmentScenario,
                step,
                judgmentScenario,
                probe);
            baseCase.RunKind = currentValueGate
                ? "current_value_gate_replay"
                : "real_model_benchmark";
            // Only the relationship-step cases carry an expected level, so only they get
            // relationship evidence.
            if (!string.IsNullOrWhiteSpace(expectedRelationshipLevel))
            {
                baseCase.ExpectedRelationshipLevel = expectedRelationshipLevel;
                // Takes the first card whose display name matches the fixed name exactly. If there
                // is no such card the level becomes "missing", which never matches an R step, so
                // the evidence is marked incomplete.
                baseCase.ActualRelationshipLevel = probe.Cards
                    .FirstOrDefault(item => string.Equals(
                        item.DisplayName,
                        "小暖",
                        StringComparison.Ordinal))
                    ?.RelationshipLevel.ToString() ?? "missing";
                baseCase.RelationshipEvidenceComplete = string.Equals(
                    baseCase.ExpectedRelationshipLevel,
                    baseCase.ActualRelationshipLevel,
                    StringComparison.Ordinal);
            }

            // If repeats is zero or less, the case adds no records and makes no AI calls.
            for (int repeat = 1; repeat <= repeats; repeat += 1)
            {
                // Run 1 reuses the record built above, and later runs are clones with their own
                // run-numbered case id.
                BaselineCase repeated = repeat == 1
                    ? baseCase
                    : baseCase.CloneForRepeat($"{caseName}__run{repeat}");
                // RunKind is set on every run, clones included, so each written record carries the
                // mode used.
                repeated.RunKind = currentValueGate
                    ? "current_value_gate_replay"
                    : "real_model_benchmark";
                // The record joins the list before the AI call, so the file written next holds
                // this run with whatever results RunAiAsync filled in.
                records.Add(repeated);
                await RunAiAsync(
                    repeated,
                    output,
                    currentValueGate: currentValueGate);
                // The whole list is rewritten after every run, including any records that were
                // already in it before this method was called.
                await WriteJsonl(casesPath, records);
                Console.WriteLine(
                    $"MODEL_BENCHMARK|{repeated.CaseId}|model={repeated.Model}|status={repeated.OverallStatus}|" +
                    $"main_ms={repeated.MainElapsedMs}|aux_ms={repeated.AuxiliaryElapsedMs}|tokens={repeated.TotalTokens}");
            }
        }

        // runs counts the whole records list, so it includes entries the caller added before this
        // benchmark started.
        Console.WriteLine($"MODEL_BENCHMARK_DONE|scenarios={definitions.Count}|runs={records.Count}|output={output}");
    }
}
