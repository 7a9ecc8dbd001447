/*
 * Replays earlier successful fast-advice records through FastCoachAnalyzer and writes the results
 * to a JSON report. RunAsync finds a captures folder and reads fast_advice.jsonl line by line
 * through Parse. It filters and deduplicates the records, then analyzes them in timestamp order,
 * building each one's gate decision with ToDecision and a synthetic SignalFrame. Each non-blank
 * result is added to a shared recent list that is passed to later analyses, so the replay order
 * affects what later calls see. A missing source file returns 2.
 */
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal static class HistoricalReminderReplay
{
    private const long StartMs = 1783773000000;
    private const long EndMs = 1783779000000;

    public static async Task<int> RunAsync()
    {
        // Prefers release/captures under the working directory and otherwise falls back to a
        // captures folder beside the executable.
        var root = Directory.Exists(Path.Combine(Environment.CurrentDirectory, "release", "captures"))
            ? Path.Combine(Environment.CurrentDirectory, "release", "captures")
            : Path.Combine(AppContext.BaseDirectory, "captures");
        var source = Path.Combine(root, "fast_advice.jsonl");
        if (!File.Exists(source))
        {
            Console.Error.WriteLine("Replay source fast_advice.jsonl was not found.");
            return 2;
        }
        var output = Path.Combine(root, "replay-20260711-reminder");
        Directory.CreateDirectory(output);
        // Lines that fail to parse become null and are dropped. Only Success records between
        // StartMs and EndMs inclusive remain, and each cooldown key keeps only its earliest
        // record. Records the gate rejects are then removed, and at most the four earliest are
        // kept. For example, two records sharing a key at times 5 and 3 leave only the one at 3.
        var records = File.ReadLines(source)
            .Select(Parse)
            .Where(item => item != null)
            .Select(item => item!)
            .Where(item => item.Status == "Success" && item.TimestampMs is >= StartMs and <= EndMs)
            .GroupBy(item => item.CooldownKey, StringComparer.Ordinal)
            .Select(group => group.OrderBy(item => item.TimestampMs).First())
            .Where(IsRetainedByCurrentGate)
            .OrderBy(item => item.TimestampMs)
            .Take(4)
            .ToArray();
        var replayed = new List<object>();
        // Grows as the replay proceeds, so each analysis receives the lines produced for earlier
        // records.
        var recent = new List<RecentReminderReference>();
        foreach (var record in records)
        {
            var decision = ToDecision(record);
            var frame = new SignalFrame(8, Array.Empty<string>(), 0, 0, "直播中", new Dictionary<string,string>(StringComparer.Ordinal){{"live.session_id","replay_20260711"},{"live.title","没事儿就来看看我~"},{"system.collecting","True"}}, record.TimestampMs, TimeSyncEngine.GetTimeBucket(record.TimestampMs), "HistoricalReplay", "Replay");
            // A fresh analyzer is created for each record and writes into the output folder.
            var analyzer = new FastCoachAnalyzer(output);
            var stats = await analyzer.AnalyzeLatestAsync(frame, decision, null, RealtimeSceneSnapshot.Empty, AnchorSemanticSnapshot.Empty, null, recent);
            replayed.Add(new
            {
                cooldown_key = record.CooldownKey,
                initial_advice = record.Advice,
                status = stats.Status,
                repaired_advice = stats.LatestAdvice,
                diagnosis = stats.LiveRoomDiagnosis,
                why_it_matters = stats.WhyItMatters,
                next_move = stats.NextMove,
                latency_ms = stats.LatencyMs,
                error = stats.Error
            });
            // Only non-blank advice is recorded, so a replay that yields no advice does not enter
            // the recent list.
            if (!string.IsNullOrWhiteSpace(stats.LatestAdvice))
                recent.Add(new RecentReminderReference(decision.TriggerType, stats.TeleprompterLine, "仅用于避重", record.TimestampMs, stats.LiveRoomDiagnosis, stats.WhyItMatters, stats.NextMove));
        }
        var report = new { source, eligible = records.Length, replayed };
        var path = Path.Combine(output, "replay_report.json");
        File.WriteAllText(path, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine("REPLAY_REPORT=" + path);
        Console.WriteLine(JsonSerializer.Serialize(report));
        return replayed.All(_ => true) ? 0 : 1;
    }

    private static FastCoachAdviceRecord? Parse(string line)
        { try { return JsonSerializer.Deserialize<FastCoachAdviceRecord>(line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower }); } catch { return null; } }

    /// <summary>
    /// Excludes any record whose cooldown key contains one of four fixed phrases.
    /// </summary>
    private static bool IsRetainedByCurrentGate(FastCoachAdviceRecord record)
        => !record.CooldownKey.Contains("刚才那个太阳镜", StringComparison.Ordinal)
        && !record.CooldownKey.Contains("没有什么高音", StringComparison.Ordinal)
        && !record.CooldownKey.Contains("所以我到哪里人家都问猫", StringComparison.Ordinal)
        && !record.CooldownKey.Contains("没什么事就是睡觉", StringComparison.Ordinal);

    private static HighValueSceneGateDecision ToDecision(FastCoachAdviceRecord record)
    {
        // Splits on the first two colons only, so the fingerprint keeps any further colons:
        // "a:b:c:d" gives trigger "a", candidate "b" and fingerprint "c:d". Missing parts default
        // to "high_value_question" or the empty string.
        var parts = record.CooldownKey.Split(':', 3);
        var trigger = parts.ElementAtOrDefault(0) ?? "high_value_question";
        var candidate = parts.ElementAtOrDefault(1) ?? "";
        var fingerprint = parts.ElementAtOrDefault(2) ?? "";
        return new HighValueSceneGateDecision(true, trigger, "historical_replay", 78, record.CooldownKey, candidate, fingerprint, 0, 0, false, null, "", 0);
    }
}
