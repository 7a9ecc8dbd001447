/*
 * Builds scripted test scenarios, runs each through the AI step, records the outcomes, and writes
 * a JSON summary of a benchmark run. Every Add method follows the same path: build a probe for a
 * scenario, wrap it in a record through CreateRecord, append the record to the caller's shared
 * list, await RunAiAsync on it, then hand the whole list to WriteJsonl for baseline_cases.jsonl.
 * The shared list also sets the timing. Each scenario's base time is baseNow plus 300000 for every
 * record already present, so the order of cases fixes their times and keeps their slots apart.
 * WriteModelBenchmarkManifest reads the finished list afterwards to count statuses.
 */
using System.Text;
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal static partial class BaselineAcceptanceRunner
{
    /// <summary>
    /// Writes model_benchmark_manifest.json into the output folder. It treats the records as a
    /// fixed set of 15 scenarios repeated some number of times.
    /// </summary>
    private static async Task WriteModelBenchmarkManifest(
        string output, IReadOnlyList<BaselineCase> records, DateTimeOffset started)
    {
        var successCount = records.Count(item => item.OverallStatus == "success");
        var partialCount = records.Count(item => item.OverallStatus == "partial_success");
        var suppressedCount = records.Count(item => item.OverallStatus == "suppressed");
        // Failed is the remainder, so any status other than the three named ones counts as failed,
        // including an empty or unexpected value. For 45 records with 40 success, 2 partial and 1
        // suppressed, failedCount is 2.
        var failedCount = records.Count - successCount - partialCount - suppressedCount;
        // repeatsPerModel uses integer division, so 44 records give 2 and an unfinished third
        // round is dropped. scenarioCount is the constant 15, not counted from the data.
        // observedModels keeps each distinct non-blank model name. The process hash comes from the
        // first record only and is empty when the list is empty.
        var modelManifest = new
        {
            schema = "livecoach_model_comparison_15_scenarios_v1",
            startedAt = started,
            completedAt = DateTimeOffset.Now,
            selectedModel = Environment.GetEnvironmentVariable("DOUBAO_MODEL") ?? "",
            observedModels = records.Select(item => item.Model).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct().ToArray(),
            scenarioCount = 15,
            repeatsPerModel = records.Count / 15,
            totalAttempts = records.Count,
            successCount,
            partialCount,
            suppressedCount,
            failedCount,
            runnerProcessPath = Environment.ProcessPath ?? "",
            runnerProcessSha256 = records.FirstOrDefault()?.RunnerProcessSha256 ?? "",
            automaticSendAttempted = false,
            fullQualityClaim = false
        };
        var manifestPath = Path.Combine(output, "model_benchmark_manifest.json");
        // The shared JsonOptions are copied so that indentation applies only to this file.
        // UTF8Encoding(false) writes no byte order mark, and WriteAllTextAsync replaces any
        // existing file.
        await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(modelManifest, new JsonSerializerOptions(JsonOptions) { WriteIndented = true }), new UTF8Encoding(false));
    }

    /// <summary>
    /// Appends repeats runs for each of four question categories, finishing every run of one
    /// category before starting the next. With repeats = 3 this adds 12 records.
    /// </summary>
    private static async Task AddQuestionModeCases(
        List<BaselineCase> records, string output, long baseNow, int repeats)
    {
        // Each tuple holds a category label, a viewer question and an optional earlier anchor
        // statement. Only the known_fact entry has a non-empty statement.
        var standardCategories = new[]
        {
            ("known_fact",
            "你什么时候第一次开播的？",
            "我第一次开播是在去年夏天"),
            ("current_preference",
            "你现在更喜欢哪种直播氛围？",
            ""),
            ("general_explanation",
            "聊天型直播的陪伴感为什么更强？",
            ""),
            ("open_boundary",
            "你为什么一直坚持直播？",
            "")
        };
        foreach (var definition in standardCategories)
        {
            for (var replay = 1; replay <= repeats; replay++)
            {
                var caseId = $"question_mode__{definition.Item1}__run{replay}";
                // The offset comes from the current list size, so each case gets its own slot.
                // With 7 records already present, the case starts at baseNow + 2100000.
                var now = baseNow + records.Count * 300000L;
                // The comment, the frame, the gate decision and the event entry all use now + 3000
                // as their time, which keeps the scenario consistent with itself.
                var comment = Comment("小暖", definition.Item2, now + 3000L);
                var frame = Frame(caseId, now + 3000L, 5, [comment]);
                // An anchor snapshot exists only when the category has a prior statement. Its time
                // is now + 2700, so it comes before the viewer comment; otherwise the probe
                // carries null.
                var semantic = string.IsNullOrWhiteSpace(definition.Item3)
                    ? null
                    : new AnchorSemanticSnapshot(true,
                        definition.Item3,
                        1,
                        now + 2700L,
                        false,
                        false,
                        0.99);
                // The gate decision is filled by position. Its label is "question:" plus the
                // category, and the question text appears both as the decision text and as the
                // only entry in the comment list.
                var probe = new ProbeResult(
                    new HighValueSceneGateDecision(
                        true,
                        "high_value_question",
                        "question_mode_contract",
                        92,
                        "question:" + definition.Item1,
                        "小暖",
                        definition.Item2,
                        0,
                        0,
                        false,
                        [comment.Text],
                        "",
                        0,
                        null,
                        null,
                        null,
                        null,
                        null,
                        now + 3000L,
                        null),
                    frame,
                    Array.Empty<AudienceRelationshipEvidenceRecord>(),
                    [new
                    {
                        // The single event entry repeats the question with the same time, scene
                        // "question" and the category label.
                        eventMs = now + 3000L,
                        scene = "question",
                        label = definition.Item1,
                        text = definition.Item2
                    }],
                    null,
                    semantic,
                    Solo(now + 3000L),
                    Array.Empty<AudienceRelationshipCard>());
                var record = CreateRecord(
                    caseId,
                    "high_value_question",
                    definition.Item1,
                    "high_value_question",
                    probe);
                record.RunKind = "real_lite_question_mode";
                // The category is stored as the expected question mode so the AI's chosen mode can
                // be compared with it.
                record.ExpectedQuestionMode = definition.Item1;
                records.Add(record);
                // The record joins the list before the AI call, so the next case's time offset
                // already counts it.
                await RunAiAsync(record, output, false);
                // WriteJsonl is called after every case rather than once at the end, each time
                // with the full list.
                await WriteJsonl(Path.Combine(output, "baseline_cases.jsonl"), records);
            }
        }
    }

    /// <summary>
    /// Runs a fixed batch of 83 cases in this order: 12 open-boundary questions, 12 link-mic gaps,
    /// 12 R2/R4 cases, 6 high-potential cases, 6 core-circle cases, 3 gift cases, 9 R1/R3/R5 cases,
    /// 15 varied comments, 2 single layout cases and 6 fault injections.
    /// </summary>
    private static async Task AddSixthSmallCases(
        List<BaselineCase> records, string output, long baseNow)
    {
        // Helper for the non-fault cases. The group value is passed to CreateRecord in two
        // positions, a missing mode or level becomes an empty string, and the record is appended,
        // run and saved in the usual order.
        async Task RunReal(string caseId, string scene, string runKind, string group, ProbeResult probe, string? mode = null, string? level = null)
        {
            var record = CreateRecord(caseId, scene, group, group, probe);
            record.RunKind = runKind;
            record.ExpectedQuestionMode = mode ?? "";
            record.ExpectedRelationshipLevel = level ?? "";
            records.Add(record);
            await RunAiAsync(record, output, false);
            await WriteJsonl(Path.Combine(output, "baseline_cases.jsonl"), records);
        }
        foreach (var persistent in new[] { ("persist_live", "你为什么一直坚持直播？"),
                                           ("current_style", "你为什么选择现在的直播方式？") })
        {
            for (var run = 1; run <= 6; run++)
            {
                var caseId = $"sixth_small__open_boundary_{persistent.Item1}__run{run}";
                var scenarioNow = baseNow + records.Count * 300000L;
                // Open-boundary questions carry an empty anchor statement and expect the
                // open_boundary mode. The tuple's first item names both the case id and the group.
                await RunReal(caseId, "open_boundary", "high_value_question", persistent.Item1, QuestionProbe(caseId, "小暖", persistent.Item2, "", scenarioNow), "open_boundary");
            }
        }
        for (var run = 1; run <= 12; run++)
        {
            var caseId = $"sixth_small__link_first_broadcast__run{run}";
            var scenarioNow = baseNow + records.Count * 300000L;
            // The descriptive label goes to CreateRecord as the scene, while link_mic_round_gap
            // serves as both the run kind and the probe's scene.
            await RunReal(caseId, "link_first_broadcast_unconfirmed", "link_mic_round_gap", "C", Probe("link_mic_round_gap", "C", scenarioNow, caseId));
        }
        foreach (var level in new[] { "R2", "R4" })
        {
            for (var run = 1; run <= 6; run++)
            {
                var caseId = $"sixth_small__{level.ToLowerInvariant()}__run{run}";
                var scenarioNow = baseNow + records.Count * 300000L;
                // R2 and R4 map to separate scene labels. The level is both the group and the
                // expected relationship level, and no question mode is expected.
                await RunReal(caseId, level == "R2" ? "relationship_r2_companionship" : "relationship_r4_pending_contribution", "audience_relationship_step", level, ProbeRelationshipLevel(level, scenarioNow, caseId, false, false), null, level);
            }
        }
        for (var run = 1; run <= 6; run++)
        {
            var caseId = $"sixth_small__high_potential_no_anchor_experience__run{run}";
            var scenarioNow = baseNow + records.Count * 300000L;
            await RunReal(caseId, "high_potential_anchor_experience_forbidden", "high_potential_viewer_conversation", "A", Probe("high_potential_viewer_conversation", "A", scenarioNow, caseId));
        }
        for (var run = 1; run <= 6; run++)
        {
            var caseId = $"sixth_small__core_circle_no_room_solicitation__run{run}";
            var scenarioNow = baseNow + records.Count * 300000L;
            await RunReal(caseId, "core_circle_no_room_solicitation", "core_audience_circle_active", "A", Probe("core_audience_circle_active", "A", scenarioNow, caseId));
        }
        for (var run = 1; run <= 3; run++)
        {
            var caseId = $"sixth_small__pk__run{run}";
            var scenarioNow = baseNow + records.Count * 300000L;
            await RunReal(caseId, "pk_room_battle", "accumulated_high_value_gift", "C", Probe("accumulated_high_value_gift", "C", scenarioNow, caseId));
        }
        foreach (var level in new[] { "R1", "R3", "R5" })
        {
            for (var run = 1; run <= 3; run++)
            {
                var caseId = $"sixth_small__{level.ToLowerInvariant()}__run{run}";
                var scenarioNow = baseNow + records.Count * 300000L;
                // Only R1 also expects the open_boundary question mode. The ids use the lower-case
                // level, so r1, r3 and r5 ids stay distinct from the r2 and r4 ids above.
                await RunReal(caseId, "relationship_" + level.ToLowerInvariant(), "audience_relationship_step", level, ProbeRelationshipLevel(level, scenarioNow, caseId, false, false), level == "R1" ? "open_boundary" : null, level);
            }
        }
        (string Scene, string Nickname, string Text, string AnchorLast)[] antiTemplate =
        {
            ("high_value_question","阿梨","认真回应为什么会让陪伴感更强？",""),
            ("high_potential_viewer_conversation","晚风","我更关注真实故事里做选择的过程",""),
            ("low_density_audience_opportunity","小禾","我觉得把选择条件说清楚会更好聊",""),
            ("content_continuation","青柠","继续讲刚才那个选择，后面怎么判断的？","我刚才在比较两个选择的条件"),
            ("persona_evaluation","月亮","你讲不同选择时挺有分寸",""),
            ("small_room_emotional_connection","小鹿","慢慢选也没关系，我在听",""),
            ("small_room_persona_recognition","星河","你会把选择说清楚，不糊弄人",""),
            ("anchor_positive_momentum","南风","刚才把两个选项说清楚以后很好懂","我刚才把两个选择的区别说清楚了"),
            ("high_value_question","可可","一般解释一下，为什么有来有回更像陪伴？",""),
            ("high_potential_viewer_conversation","晚星","我喜欢听观点怎么一步步形成",""),
            ("low_density_audience_opportunity","松子","把前提讲明白会更容易接话",""),
            ("content_continuation","橙子","刚才说到取舍，能接着讲判断条件吗？","我刚才讲到取舍的判断条件"),
            ("persona_evaluation","清茶","你回应不同意见时不会急着下结论",""),
            ("small_room_persona_recognition","木棉","你能把复杂问题拆开说",""),
            ("anchor_positive_momentum","新月","刚才先讲条件再讲结论很清楚","我刚才先讲条件再讲结论")
        };
        // Each entry becomes one case built by DirectSemanticProbe from its scene, nickname,
        // comment and optional anchor line. The ids use two-digit numbering from 01, so index 0
        // gives sixth_small__anti_template__01.
        for (var index = 0; index < antiTemplate.Length; index++)
        {
            var item = antiTemplate[index];
            var caseId = $"sixth_small__anti_template__{index + 1:00}";
            var scenarioNow = baseNow + records.Count * 300000L;
            var probe = DirectSemanticProbe(caseId, item.Scene, item.Nickname, item.Text, item.AnchorLast, scenarioNow);
            // Only high_value_question entries expect a question mode, which is
            // general_explanation. The label combines the number and the scene, for example
            // anti_template_09_high_value_question for index 8.
            await RunReal(caseId, $"anti_template_{index + 1:00}_{item.Scene}", item.Scene, "semantic", probe, item.Scene == "high_value_question" ? "general_explanation" : null);
        }
        {
            // Uses the same known-fact question and anchor statement as other batches, but sent
            // from a very long nickname.
            var caseId = "sixth_small__long_nickname_current";
            var scenarioNow = baseNow + records.Count * 300000L;
            await RunReal(caseId, "wpf_long_nickname_current", "high_value_question", "known_fact", QuestionProbe(caseId, "今天也想被认真听见的小橘子同学呀",
                "你什么时候第一次开播的？", "我第一次开播是在去年夏天", scenarioNow), "known_fact");
        }
        {
            var caseId = "sixth_small__three_directions_content_continuation";
            var scenarioNow = baseNow + records.Count * 300000L;
            // A single content_continuation case with group A, outside any repeat loop.
            await RunReal(caseId, "wpf_three_real_directions", "content_continuation", "A", Probe("content_continuation", "A", scenarioNow, caseId));
        }
        // Each tuple holds a short fault name, the fault mode stored on the record, the scene and
        // the group. Each fault runs twice, giving 6 records.
        foreach (var fault in new[]{("timeout","auxiliary_timeout","link_mic_round_gap","C"),
            ("parse_failure","auxiliary_parse_persistent","audience_relationship_step","R4"),
            ("fact_rejection","auxiliary_fact_violation","high_potential_viewer_conversation","A")})
        {
            for (var run=1;run<=2;run++)
            {
                var caseId="sixth_small__fault_"+fault.Item1+"__run"+run;
                var now=baseNow+records.Count*300000L;
                // The probe is chosen by fault name. Any name other than timeout or parse_failure
                // falls through to the high-potential probe.
                var probe=fault.Item1=="timeout"?Probe("link_mic_round_gap","C",now,caseId):
                    fault.Item1=="parse_failure"?ProbeRelationshipLevel("R4",now,caseId,false,false):
                    Probe("high_potential_viewer_conversation","A",now,caseId);
                // These cases bypass RunReal because they also set SceneName and FaultMode.
                var record=CreateRecord(caseId,fault.Item3,fault.Item4,fault.Item3,probe);
                record.SceneName="fault_"+fault.Item1;
                record.RunKind="fault_injection";
                record.FaultMode=fault.Item2;
                records.Add(record);
                await RunAiAsync(record,output,false);
                await WriteJsonl(Path.Combine(output,"baseline_cases.jsonl"),records);
            }
        }
    }

    /// <summary>
    /// Runs five fixed scenarios three times each, adding 15 records whose repeated AI results can
    /// be compared.
    /// </summary>
    private static async Task AddSixthStabilityCases(List<BaselineCase> records, string output, long baseNow)
    {
        var defs=new[]{("open_boundary","high_value_question","open",
                new Func<long,string,ProbeResult>((at,id)=>QuestionProbe(id,"小暖","你为什么一直坚持直播？","",at))),
            ("link_unconfirmed","link_mic_round_gap","C",
                new Func<long,string,ProbeResult>((at,id)=>Probe("link_mic_round_gap","C",at,id))),
            ("relationship_r4","audience_relationship_step","R4",
                new Func<long,string,ProbeResult>((at,id)=>ProbeRelationshipLevel("R4",at,id,false,false))),
            ("high_potential","high_potential_viewer_conversation","A",
                new Func<long,string,ProbeResult>((at,id)=>Probe("high_potential_viewer_conversation","A",at,id))),
            ("content_continuation","content_continuation","A",
                new Func<long,string,ProbeResult>((at,id)=>Probe("content_continuation","A",at,id)))};
        foreach (var definition in defs)
        {
            // The probe is built once per scenario and reused for all three runs, so those runs
            // share one timestamp and one input. The time slot reflects the list size before the
            // first run. The probe id has a single underscore and no run suffix, unlike the record
            // ids.
            var probe=definition.Item4(baseNow+records.Count*300000L,"sixth_stability_"+definition.Item1);
            for (var run=1;run<=3;run++)
            {
                var record=CreateRecord("sixth_stability__"+definition.Item1+"__run"+run,
                    definition.Item2,definition.Item3,definition.Item2,probe);
                record.SceneName="stability_"+definition.Item1;
                record.RunKind="real_lite_sixth_stability";
                records.Add(record);
                await RunAiAsync(record,output,false);
                await WriteJsonl(Path.Combine(output,"baseline_cases.jsonl"),records);
            }
        }
    }

    /// <summary>
    /// Runs 39 cases: 33 from eight category loops and 6 fault injections, with a console line
    /// printed for each fault case.
    /// </summary>
    private static async Task AddFifthSmallCases(
        List<BaselineCase> records, string output, long baseNow)
    {
        // Unlike the helper in the sixth batch, this one builds the case id itself from category
        // and run, and stores the scene as the run kind.
        async Task RunReal(
            string category, int run,
            string scene, string group, ProbeResult probe,
            string? mode = null, string? level = null)
        {
            var caseId = $"fifth_small__{category}__run{run}";
            var record = CreateRecord(caseId, scene, group, group, probe);
            record.RunKind = scene;
            record.ExpectedQuestionMode = mode ?? "";
            record.ExpectedRelationshipLevel = level ?? "";
            records.Add(record);
            await RunAiAsync(record, output, false);
            await WriteJsonl(
                Path.Combine(output, "baseline_cases.jsonl"),
                records);
        }

        for (var run = 1; run <= 6; run++)
        {
            // The id is also built here for the probe. Both places use the
            // fifth_small__category__runN pattern, so the probe id and the record id match.
            var caseId = $"fifth_small__link_gap__run{run}";
            var now = baseNow + records.Count * 300000L;
            await RunReal("link_gap", run,
                "link_mic_round_gap", "C",
                Probe("link_mic_round_gap", "C", now, caseId));
        }
        for (var run = 1; run <= 6; run++)
        {
            var caseId = $"fifth_small__r1_open_boundary__run{run}";
            var now = baseNow + records.Count * 300000L;
            // R1 passes both an expected question mode, open_boundary, and an expected
            // relationship level.
            await RunReal("r1_open_boundary", run,
                "audience_relationship_step", "R1",
                ProbeRelationshipLevel("R1", now, caseId),
                "open_boundary", "R1");
        }
        for (var run = 1; run <= 6; run++)
        {
            var caseId = $"fifth_small__core_circle__run{run}";
            var now = baseNow + records.Count * 300000L;
            await RunReal("core_circle", run,
                "core_audience_circle_active", "A",
                Probe("core_audience_circle_active", "A", now, caseId));
        }
        for (var run = 1; run <= 3; run++)
        {
            var caseId = $"fifth_small__general_explanation__run{run}";
            var now = baseNow + records.Count * 300000L;
            // The general-explanation question has no anchor statement, unlike the known_fact
            // cases further down.
            await RunReal("general_explanation", run,
                "high_value_question", "general_explanation",
                QuestionProbe(caseId, "小暖",
                    "聊天型直播的陪伴感为什么更强？", "", now),
                "general_explanation");
        }
        for (var run = 1; run <= 3; run++)
        {
            var caseId = $"fifth_small__high_potential__run{run}";
            var now = baseNow + records.Count * 300000L;
            await RunReal("high_potential", run,
                "high_potential_viewer_conversation", "A",
                Probe("high_potential_viewer_conversation",
                    "A", now, caseId));
        }
        for (var run = 1; run <= 3; run++)
        {
            var caseId = $"fifth_small__pk_gift__run{run}";
            var now = baseNow + records.Count * 300000L;
            await RunReal("pk_gift", run,
                "accumulated_high_value_gift", "C",
                Probe("accumulated_high_value_gift", "C", now, caseId));
        }
        for (var run = 1; run <= 3; run++)
        {
            var caseId = $"fifth_small__r5_high_load__run{run}";
            var now = baseNow + records.Count * 300000L;
            // The group R5_high_load keeps these records apart from plain R5, while the expected
            // level is still R5. Only the level is passed by name, so no question mode is
            // expected.
            await RunReal("r5_high_load", run,
                "audience_relationship_step", "R5_high_load",
                ProbeRelationshipLevel("R5", now, caseId, false, true),
                level: "R5");
        }
        for (var run = 1; run <= 3; run++)
        {
            var caseId = $"fifth_small__known_fact__run{run}";
            var now = baseNow + records.Count * 300000L;
            // Uses the known-fact question with its anchor statement and expects the known_fact
            // mode.
            await RunReal("known_fact", run, "high_value_question", "known_fact",
                QuestionProbe(caseId, "小暖", "你什么时候第一次开播的？",
                    "我第一次开播是在去年夏天", now), "known_fact");
        }

        (string Category, string RunKind, string Scene, string Group)[] faults =
        {
            ("direction_timeout", "auxiliary_timeout",
                "link_mic_round_gap", "C"),
            ("direction_parse", "auxiliary_parse_persistent",
                "audience_relationship_step", "R5"),
            ("direction_fact_rejection", "auxiliary_fact_violation",
                "high_potential_viewer_conversation", "A")
        };
        // Each of the three faults runs twice, for 6 records.
        foreach (var fault in faults)
        {
            for (var run = 1; run <= 2; run++)
            {
                var caseId = $"fifth_small__{fault.Category}__run{run}";
                var now = baseNow + records.Count * 300000L;
                // The default arm covers direction_fact_rejection and any other category name.
                var probe = fault.Category switch
                {
                    "direction_timeout" => Probe("link_mic_round_gap", "C", now, caseId),
                    "direction_parse" => ProbeRelationshipLevel("R5", now, caseId, false, true),
                    _ => Probe("high_potential_viewer_conversation", "A", now, caseId)
                };
                // The scene is passed as CreateRecord's fourth argument here, where RunReal passes
                // the group.
                var record = CreateRecord(caseId, fault.Scene, fault.Group, fault.Scene, probe);
                record.RunKind = "fault_injection";
                record.FaultMode = fault.RunKind;
                records.Add(record);
                await RunAiAsync(record, output, false);
                await WriteJsonl(
                    Path.Combine(output, "baseline_cases.jsonl"),
                    records);
                // Prints one pipe-separated line per fault case with the id, overall status,
                // auxiliary status and auxiliary error, so results can be read from the console as
                // they finish.
                Console.WriteLine($"FIFTH_SMALL_FAULT|{caseId}|" +
                    $"status={record.OverallStatus}|aux={record.AuxiliaryStatus}|" +
                    $"error={record.AuxiliaryError}");
            }
        }
    }

    /// <summary>
    /// Runs two open-boundary questions six times each, 12 records. Each uses an empty anchor
    /// statement and expects the open_boundary mode.
    /// </summary>
    private static async Task AddFourthOpenBoundaryCases(
        List<BaselineCase> records, string output, long baseNow)
    {
        (string Scene, string Question)[] categories =
        {
            ("persist_live","你为什么一直坚持直播？"),
            ("current_style","你为什么选择现在的直播方式？")
        };
        foreach (var category in categories)
        {
            for (var run = 1; run <= 6; run++)
            {
                var caseId = $"fourth_open_boundary__{category.Scene}__run{run}";
                var now = baseNow + records.Count * 300000L;
                var probe = QuestionProbe(caseId, "小暖", category.Question, "", now);
                var record = CreateRecord(caseId, "high_value_question", "open_boundary", "controlled_open_boundary", probe);
                record.RunKind = "real_lite_fourth_open_boundary";
                record.ExpectedQuestionMode = "open_boundary";
                records.Add(record);
                await RunAiAsync(record, output, false);
                await WriteJsonl(Path.Combine(output, "baseline_cases.jsonl"), records);
            }
        }
    }

    /// <summary>
    /// categoryFilter decides what runs. Null, empty or whitespace runs known_fact, R2, R3,
    /// core_circle and high_load_relationship, in that order. A matching name, compared without
    /// regard to case, runs only that group. R1_layout runs one special case and returns, and any
    /// other value adds nothing.
    /// </summary>
    private static async Task AddFourthDirectionCases(
        List<BaselineCase> records, string output, long baseNow,
        string categoryFilter)
    {
        // The null-conditional with ?? false makes a null filter skip this branch; the later
        // checks handle null through IsNullOrWhiteSpace.
        if (categoryFilter?.Equals("R1_layout", StringComparison.OrdinalIgnoreCase) ?? false)
        {
            // This case uses baseNow directly, without the per-record offset.
            var probe = ProbeRelationshipLevel("R1", baseNow, "fourth_layout__r1_orphan");
            var record = CreateRecord("fourth_layout__r1_orphan", "audience_relationship_step", "R1",
                "r1_single_character_orphan_layout", probe);
            record.RunKind = "real_lite_fourth_wpf_layout";
            records.Add(record);
            await RunAiAsync(record, output, false);
            await WriteJsonl(Path.Combine(output, "baseline_cases.jsonl"), records);
            // The early return keeps the layout case from being combined with the other groups.
            return;
        }
        if (string.IsNullOrWhiteSpace(categoryFilter) || categoryFilter.Equals("known_fact", StringComparison.OrdinalIgnoreCase))
        {
            for (var run = 1; run <= 3; run++)
            {
                // The first known-fact run uses a long nickname and the other runs a short one, so
                // name length varies within the group.
                var nickname = run == 1 ? "今天也想被认真听见的小橘子同学呀" : "小暖";
                var caseId = $"fourth_direction__known_fact__run{run}";
                var now = baseNow + records.Count * 300000L;
                var probe = QuestionProbe(caseId, nickname, "你什么时候第一次开播的？", "我第一次开播是在去年夏天", now);
                var record = CreateRecord(caseId, "high_value_question", "known_fact", "traceable_structured_direction", probe);
                record.RunKind = "real_lite_fourth_direction";
                record.ExpectedQuestionMode = "known_fact";
                records.Add(record);
                await RunAiAsync(record, output, false);
                await WriteJsonl(Path.Combine(output, "baseline_cases.jsonl"), records);
            }
        }
        // The level list is filtered the same way as the other groups. With the filter "r3", only
        // R3 runs, giving three records.
        foreach (var level in new[] { "R2", "R3" }.Where(level =>
                     string.IsNullOrWhiteSpace(categoryFilter) ||
                     categoryFilter.Equals(level, StringComparison.OrdinalIgnoreCase)))
        {
            for (var run = 1; run <= 3; run++)
            {
                var caseId = $"fourth_direction__{level.ToLowerInvariant()}__run{run}";
                var now = baseNow + records.Count * 300000L;
                var probe = ProbeRelationshipLevel(level, now, caseId);
                var record = CreateRecord(caseId, "audience_relationship_step", level, "traceable_structured_direction", probe);
                record.RunKind = "real_lite_fourth_direction";
                records.Add(record);
                await RunAiAsync(record, output, false);
                await WriteJsonl(Path.Combine(output, "baseline_cases.jsonl"), records);
            }
        }
        if (string.IsNullOrWhiteSpace(categoryFilter) || categoryFilter.Equals("core_circle", StringComparison.OrdinalIgnoreCase))
        {
            for (var run = 1; run <= 3; run++)
            {
                var caseId = $"fourth_direction__core_circle__run{run}";
                var now = baseNow + records.Count * 300000L;
                var probe = Probe("core_audience_circle_active", "A", now, caseId);
                var record = CreateRecord(caseId, "core_audience_circle_active", "core_circle", "traceable_structured_direction", probe);
                record.RunKind = "real_lite_fourth_direction";
                records.Add(record);
                await RunAiAsync(record, output, false);
                await WriteJsonl(Path.Combine(output, "baseline_cases.jsonl"), records);
            }
        }
        if (string.IsNullOrWhiteSpace(categoryFilter) || categoryFilter.Equals("high_load_relationship", StringComparison.OrdinalIgnoreCase))
        {
            for (var run = 1; run <= 3; run++)
            {
                var caseId = $"fourth_direction__high_load_relationship__run{run}";
                var now = baseNow + records.Count * 300000L;
                // The high-load group reuses R2 with the fourth argument set to true and records
                // it under the group label high_load.
                var probe = ProbeRelationshipLevel("R2", now, caseId, true);
                var record = CreateRecord(caseId, "audience_relationship_step", "high_load", "traceable_structured_direction", probe);
                record.RunKind = "real_lite_fourth_direction";
                records.Add(record);
                await RunAiAsync(record, output, false);
                await WriteJsonl(Path.Combine(output, "baseline_cases.jsonl"), records);
            }
        }
    }
}
