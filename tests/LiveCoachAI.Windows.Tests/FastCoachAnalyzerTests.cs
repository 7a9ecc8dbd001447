/*
 * Exercises FastCoachAnalyzer end to end. Four tests pass one hand-built comment frame and gate
 * decision through AnalyzeLatestAsync, each against one of three model endpoints: a Python model
 * server, a loopback listener that never answers, or a config with an empty key. They then check
 * the teleprompter line, the status fields and the fast_advice.jsonl record written under root. A
 * fifth test feeds room metrics into ObserveRoomMetrics and reads them back through
 * ExportRecentRoomChangesForVerification. Analyze builds the shared frame and decision, and Config
 * aims the analyzer at whatever port a listener holds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LiveCoachAI.Windows;

namespace LiveCoachAI.Windows.Tests;

public sealed class FastCoachAnalyzerTests : TempFolderTests
{
    /// <summary>
    /// Fixed clock value in milliseconds, so every frame, decision and metric sample here has a
    /// known time. The metric test places samples at At - 120_000 and At - 60_000 to get a
    /// 120-second window.
    /// </summary>
    private const long At = 2_000_000_000_000;

    [Fact]
    public async Task AReminderThroughTheModelGivesALineFromTheFrameAndOneRecord()
    {
        // Disposing at the end of the test kills the Python server process.
        using var model = ModelStandIn.Start();
        var stats = await Analyze(model.Config, "high_potential_viewer_conversation", "我也养了两只猫，一只叫团子");

        // The commenter name comes from the decision target and the quoted speech comes from the
        // comment. The level tag written in the comment must not reach the line, and one analysis
        // appends exactly one JSON line.
        Assert.Equal("success", stats.MainStatus);
        Assert.Contains("小橘子", stats.TeleprompterLine);
        Assert.Contains("团子", stats.TeleprompterLine);
        Assert.DoesNotContain("Lv3", stats.TeleprompterLine);
        Assert.Single(File.ReadAllLines(Path.Combine(root, "fast_advice.jsonl")));
    }

    [Fact]
    public async Task ASpokenLevelIsRewrittenByTheSafetyRetry()
    {
        using var model = ModelStandIn.Start();
        var stats = await Analyze(model.Config, "high_potential_viewer_conversation", "我LV30了，今天必须陪你到下播");

        // The speech carries a level figure: the line must drop that figure and keep the rest of
        // the sentence.
        Assert.DoesNotContain("LV30", stats.TeleprompterLine);
        Assert.Contains("陪你到下播", stats.TeleprompterLine);
        using var record = JsonDocument.Parse(File.ReadAllLines(Path.Combine(root, "fast_advice.jsonl")).Single());
        // raw_response is stored as a string that holds JSON, so it has to be parsed a second
        // time.
        using var raw = JsonDocument.Parse(record.RootElement.GetProperty("raw_response").GetString()!);
        Assert.Equal("success", raw.RootElement.GetProperty("main_safety_retry_status").GetString());
    }

    [Fact]
    public async Task AModelThatNeverAnswersGivesTheLocalFallbackInTime()
    {
        // Started but never accepted from: connections wait in the backlog and no bytes come back,
        // so requests hang until the analyzer gives up on its own.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var watch = Stopwatch.StartNew();
            var stats = await Analyze(Config(silent, "test-key"), "major_fresh_gift", "送你一个小心心");

            Assert.Equal("local_safe_fallback", stats.MainStatus);
            Assert.Contains("小橘子", stats.TeleprompterLine);
            Assert.Contains("timeout", stats.MainError);
            // Bounds the whole call, including the unanswered request and the local fallback, to
            // six seconds.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 6000);

            // Cancelling the main work ends a value-gated line's request at once.
            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // Passing an opportunity assessment gives the decision the value-gated shape. The
            // token is already cancelled before the call, so the 2000 ms bound holds only if the
            // request stops without waiting out the model timeout.
            var opportunity = new ReminderOpportunityAssessment(true, "persona_evaluation", 80, 60, "incremental_value", "persona", [], [], [], "", "", "", "", "", "先接住她的评价", true);
            watch.Restart();
            // Only the elapsed time is checked; the returned stats are discarded.
            await Analyze(Config(silent, "test-key"), "persona_evaluation", "你其实很温柔", opportunity, cancelled.Token);
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public async Task WithoutAKeyTheLocalRulesAnswerAndNothingIsSent()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var stats = await Analyze(Config(listener, ""), "major_fresh_gift", "送你一个小心心");

            // With an empty key, the reason lands in MainError, while the line still comes from
            // the local rules.
            Assert.Equal("local_rules_only", stats.MainError);
            Assert.Contains("小橘子", stats.TeleprompterLine);
            // Pending stays false when no connection ever reached the listener's queue, which
            // shows that no HTTP attempt was made.
            Assert.False(listener.Pending());
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void TheRoomMetricExportGivesChangesSinceTheOldestSampleOfTheSession()
    {
        var analyzer = new FastCoachAnalyzer(root);
        analyzer.ObserveRoomMetrics(Metrics("s1", At - 120_000, "10", "1,000"));
        analyzer.ObserveRoomMetrics(Metrics("s1", At - 60_000, "14", "1,200"));
        // The sample passed to the export is counted too, giving 3 samples spanning At - 120_000
        // to At, that is 120 s. The deltas compare it with the oldest sample: viewers 9 - 10 = -1,
        // and heat 1.5万 = 15000 minus 1,000 = 14000.
        using var export = JsonDocument.Parse(analyzer.ExportRecentRoomChangesForVerification(Metrics("s1", At, "9", "1.5万")));
        var delta = export.RootElement.GetProperty("delta_since_baseline");

        Assert.Equal(120, export.RootElement.GetProperty("window_seconds").GetInt64());
        Assert.Equal(3, export.RootElement.GetProperty("sample_count").GetInt32());
        Assert.Equal(-1, delta.GetProperty("realtime_viewers").GetInt32());
        Assert.Equal(14_000, delta.GetProperty("heat").GetInt32());
        // A metric that no sample ever supplied is exported as null, not as zero.
        Assert.Equal(JsonValueKind.Null, delta.GetProperty("new_follow_uv").ValueKind);
        // Session s2 has no observed samples, so its export reports insufficient data.
        Assert.Contains("insufficient", analyzer.ExportRecentRoomChangesForVerification(Metrics("s2", At + 1_000, "3", "50")));
    }

    /// <summary>
    /// Builds a one-comment frame in session s1 and a triggering decision aimed at the commenter,
    /// with the level tag on both. It then runs a newly constructed analyzer over them, passing the
    /// optional opportunity and cancellation token through.
    /// </summary>
    private Task<FastCoachAnalyzeStats> Analyze(DoubaoBehaviorConfig config, string trigger, string said, ReminderOpportunityAssessment? opportunity = null, CancellationToken cancellation = default)
    {
        var comment = "小橘子 Lv3: " + said;
        // The time bucket is derived from At with the same TimeSyncEngine helper the app uses.
        var frame = new SignalFrame(5, [comment], 0, 0, "直播中", new Dictionary<string, string> { ["live.session_id"] = "s1" }, At, TimeSyncEngine.GetTimeBucket(At), "test", "Test");
        var decision = new HighValueSceneGateDecision(true, trigger, "test", 88, trigger + ":小橘子", "小橘子", said, 0, 0, false, [comment], "Lv3", EventTimestampMs: At, OpportunityAssessment: opportunity);
        return new FastCoachAnalyzer(root, config).AnalyzeLatestAsync(frame, decision, null, RealtimeSceneSnapshot.Empty, null, null, cancellationToken: cancellation);
    }

    /// <summary>
    /// A frame with no comments that carries only the session id and two overview metrics as text,
    /// so the analyzer has to parse forms such as "1,000" and "1.5万".
    /// </summary>
    private static SignalFrame Metrics(string session, long at, string online, string heat)
        => new(0, [], 0, 0, "直播中", new Dictionary<string, string>
        {
            ["live.session_id"] = session,
            ["wechat.overview.current_online"] = online,
            ["wechat.overview.hot_quota"] = heat
        }, at, TimeSyncEngine.GetTimeBucket(at), "test", "Test");

    /// <summary>
    /// Aims the analyzer at the loopback port the listener is bound to, over plain HTTP.
    /// </summary>
    private static DoubaoBehaviorConfig Config(TcpListener listener, string key)
        => new() { BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", Model = "doubao-seed-2-1-turbo-260628", ApiKey = key };

    /// <summary>
    /// The model stand-in (stubs/model-server) on a free loopback port.
    /// </summary>
    private sealed class ModelStandIn : IDisposable
    {
        private readonly Process process;

        private ModelStandIn(Process process, DoubaoBehaviorConfig config)
        {
            this.process = process;
            Config = config;
        }

        public DoubaoBehaviorConfig Config { get; }

        /// <summary>
        /// Finds a free port by binding a throwaway listener to port 0 and releasing it, then hands
        /// that port and the key to the Python script.
        /// </summary>
        public static ModelStandIn Start([CallerFilePath] string here = "")
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var config = Config(probe, "test-key");
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // CallerFilePath supplies this source file's path at compile time, so the script is
            // located relative to the source tree rather than the build output.
            var script = Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "model-server", "model_server.py");
            var process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port {port} --key test-key")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            })!;
            // Stderr is drained in the background, so the child does not stall on a full pipe.
            process.BeginErrorReadLine();
            // Blocks until the script's first stdout line, and fails unless that line says it is
            // listening.
            Assert.StartsWith("model stand-in listening", process.StandardOutput.ReadLine());
            return new ModelStandIn(process, config);
        }

        public void Dispose()
        {
            // Kill ends the server even if a test is still waiting on it.
            process.Kill();
            process.Dispose();
        }
    }
}
