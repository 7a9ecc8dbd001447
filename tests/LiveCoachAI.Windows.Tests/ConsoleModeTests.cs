/*
 * Runs the console entry points and the credential and config loading inside the temporary root.
 * The constructor redirects the app base directory to that root and clears every provider
 * variable. Dispose puts both back, restoring each variable to the value captured before clearing.
 * Each mode is invoked through its static Run or RunAsync, and a test passes when that returns 0
 * and writes the expected files.
 */
using System.Text.Json;
using LiveCoachAI.Windows;

namespace LiveCoachAI.Windows.Tests;

/// <summary>
/// The console modes and the config plumbing, each in a temporary folder used as app root and
/// current directory, with no model configured.
/// </summary>
public sealed class ConsoleModeTests : TempFolderTests
{
    private static readonly string[] ProviderVariables =
        { "DOUBAO_BASE_URL", "ARK_BASE_URL", "DOUBAO_MODEL", "DOUBAO_API_KEY", "ARK_API_KEY", "VOLCENGINE_API_KEY", "LIVECOACH_DISABLE_DPAPI_CREDENTIAL" };
    /// <summary>
    /// Field initializers run before the constructor body, so these are the values from before the
    /// variables are cleared.
    /// </summary>
    private readonly Dictionary<string, string?> previousVariables = ProviderVariables.ToDictionary(name => name, Environment.GetEnvironmentVariable);

    public ConsoleModeTests()
    {
        // AppContext.BaseDirectory reads this entry, so the code under test sees the temporary
        // root, with a trailing separator, as its app folder.
        AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", root + Path.DirectorySeparatorChar);
        foreach (var name in ProviderVariables) Environment.SetEnvironmentVariable(name, null);
    }

    public override void Dispose()
    {
        AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", null);
        foreach (var pair in previousVariables) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        base.Dispose();
    }

    [Theory]
    [InlineData("--verify-room-metrics")]
    [InlineData("--verify-ai-policy")]
    [InlineData("--shadow-commercial-simulation")]
    public void OfflineCheckModesPassEveryCheck(string mode)
    {
        // The shadow check expects the official endpoint with a key from the environment.
        Environment.SetEnvironmentVariable("DOUBAO_API_KEY", "ark-offline-check");
        Func<int> run = mode switch
        {
            "--verify-room-metrics" => RoomMetricHistoryVerifier.Run,
            "--verify-ai-policy" => AiRuntimePolicyVerifier.Run,
            _ => ShadowCommercialRegressionSimulation.Run
        };
        Assert.Equal(0, run());
    }

    [Fact]
    public async Task ReplayKeepsOneSuccessPerKeyInsideTheWindowAndWritesItsReport()
    {
        var captures = Directory.CreateDirectory(Path.Combine(root, "release", "captures")).FullName;
        string Line(string status, long at, string key) => JsonSerializer.Serialize(new { status, timestamp_ms = at, cooldown_key = key, advice = "先接住这条问题" });
        // The replay must keep only the first of the two successes sharing a key, ignore the
        // Failed record and the late success, and skip the "not json" line without failing.
        File.WriteAllLines(Path.Combine(captures, "fast_advice.jsonl"), new[]
        {
            Line("Success", 1783773600000, "high_value_question:小暖:你为什么喜欢聊天型直播"),
            Line("Success", 1783773700000, "high_value_question:小暖:你为什么喜欢聊天型直播"),
            Line("Success", 1783774000000, "content_continuation:阿梨:后面呢"),
            Line("Failed", 1783774100000, "persona_evaluation:晚风:嘴硬心软"),
            Line("Success", 1783779000001, "persona_evaluation:晚风:嘴硬心软"),
            Line("Success", 1783774200000, "high_value_question:小禾:刚才那个太阳镜哪里买的"),
            "not json"
        });

        Assert.Equal(0, await HistoricalReminderReplay.RunAsync());

        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(captures, "replay-20260711-reminder", "replay_report.json")));
        var keys = report.RootElement.GetProperty("replayed").EnumerateArray().Select(item => item.GetProperty("cooldown_key").GetString()).ToArray();
        Assert.Equal(new[] { "high_value_question:小暖:你为什么喜欢聊天型直播", "content_continuation:阿梨:后面呢" }, keys);
    }

    [Fact]
    public async Task BaselineFaultInjectionRunWritesReportsForEveryCase()
    {
        var output = Path.Combine(root, "baseline");

        Assert.Equal(0, await BaselineAcceptanceRunner.RunAsync(new[] { "--fault-injection-only", "--output=" + output }));

        // The fault-injection run writes seven cases, one JSONL line each, and the manifest must
        // agree.
        Assert.Equal(7, File.ReadAllLines(Path.Combine(output, "baseline_cases.jsonl")).Length);
        Assert.True(File.Exists(Path.Combine(output, "BASELINE_ACCEPTANCE_REPORT.md")));
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "run_manifest.json")));
        Assert.Equal(7, manifest.RootElement.GetProperty("totalCases").GetInt32());
    }

    [Fact]
    public void SavedCredentialWinsOverEnvironmentUnlessDisabled()
    {
        // A key without the "ark-" prefix is refused; the padded key is accepted and stored
        // trimmed.
        Assert.False(OfficialArkCredentialStore.TrySaveTurbo("sk-not-an-ark-key"));
        Assert.True(OfficialArkCredentialStore.TrySaveTurbo(" ark-saved-key\n"));
        Environment.SetEnvironmentVariable("DOUBAO_BASE_URL", "http://127.0.0.1:9/api/v3");
        Environment.SetEnvironmentVariable("DOUBAO_API_KEY", "ark-environment-key");

        var saved = DoubaoBehaviorConfig.Load();
        // The saved key wins over the environment key, and the base URL stays the official
        // endpoint even though DOUBAO_BASE_URL points elsewhere.
        Assert.Equal(("ark-saved-key", "https://ark.cn-beijing.volces.com/api/v3"), (saved.ApiKey, saved.BaseUrl));
        // "TRUE" in upper case still disables the saved credential, so the environment key
        // applies.
        Environment.SetEnvironmentVariable("LIVECOACH_DISABLE_DPAPI_CREDENTIAL", "TRUE");
        Assert.Equal("ark-environment-key", DoubaoBehaviorConfig.Load().ApiKey);
        File.WriteAllText(Path.Combine(root, "config.json"), "{\"base_url\":\"http://localhost:9/v3\",\"model\":\"file-model\"}");
        Environment.SetEnvironmentVariable("DOUBAO_BASE_URL", null);
        Environment.SetEnvironmentVariable("DOUBAO_MODEL", "env-model");
        var fromFile = DoubaoBehaviorConfig.Load();
        // Neither config.json's base_url and model nor DOUBAO_MODEL change the result: the
        // official endpoint and a fixed model are returned.
        Assert.Equal(("https://ark.cn-beijing.volces.com/api/v3", "doubao-seed-2-1-turbo-260628"), (fromFile.BaseUrl, fromFile.Model));
        // Removes the saved credential so later tests start without it.
        Assert.True(OfficialArkCredentialStore.TryDelete());
        Assert.False(OfficialArkCredentialStore.TryLoadTurbo(out _));
    }
}
