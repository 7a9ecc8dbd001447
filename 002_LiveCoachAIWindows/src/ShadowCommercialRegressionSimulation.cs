/*
 * Runs a fixed set of regression checks and writes them to a JSON report, along with SHA-256
 * hashes of the running process and assembly; the report's path is printed to the console. It
 * builds one mock signal frame and scene snapshot and evaluates the high-value scene gate twice,
 * changing only the third constructor argument. It then probes the audio classifier, confidence
 * parsing, the gift follow-up audit and the loaded behavior config. The exit code is 0 only when
 * every check passes.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal static class ShadowCommercialRegressionSimulation
{
    /// <summary>
    /// Returns 1 when any check fails, but the report is written either way and replaces any
    /// earlier regression.json in the folder.
    /// </summary>
    public static int Run()
    {
        string directory = Path.Combine(AppContext.BaseDirectory, "outputs", "SHADOW-COMMERCIAL-REGRESSION-20260802");
        // CreateDirectory does nothing when the folder already exists, so repeated runs reuse it.
        Directory.CreateDirectory(directory);
        // One millisecond timestamp feeds both the frame and the scene. The frame also receives it
        // divided by 1000, as seconds.
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var evidence = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["system.collecting"] = bool.TrueString,
            ["audio.has_input"] = bool.TrueString,
            ["audio.microphone_available"] = bool.TrueString,
        };
        var frame = new SignalFrame(0, Array.Empty<string>(), 0, 0, "unknown",
            evidence, timestamp, timestamp / 1000, "regression", "Mock");
        var scene = new RealtimeSceneSnapshot(false, false, 3, timestamp, 0.9, "regression_visual_samples");
        // Both gates get identical inputs, so any difference in Reason comes from the third
        // constructor flag. The shadow check passes when its reason lacks the "not_ready:" prefix,
        // and the production check passes only when the reason has it.
        HighValueSceneGateDecision shadow = new HighValueSceneGate(null, null, true)
            .Evaluate(frame, null, null, scene, null, null);
        HighValueSceneGateDecision production = new HighValueSceneGate(null, null, false)
            .Evaluate(frame, null, null, scene, null, null);
        // Each classifier and confidence call runs twice: once for the pass test and once to fill
        // the evidence string.
        var checks = new List<RegressionCheck>
        {
            Check("shadow_component_readiness", !shadow.Reason.StartsWith("not_ready:", StringComparison.Ordinal), shadow.Reason),
            Check("production_mock_still_blocked", production.Reason.StartsWith("not_ready:", StringComparison.Ordinal), production.Reason),
            Check("audio_song_isolated", Classify("<|music|> lyric fragment", "anchor_like", 0.95, 0.98) == "song_or_music",
                Classify("<|music|> lyric fragment", "anchor_like", 0.95, 0.98)),
            Check("audio_anchor_confirmed", Classify("confirmed anchor statement", "anchor_like", 0.80, 0.94) == "anchor_speech",
                Classify("confirmed anchor statement", "anchor_like", 0.80, 0.94)),
            Check("audio_guest_separated", Classify("guest question", "other_voice_like", 0.70, null) == "guest_speech",
                Classify("guest question", "other_voice_like", 0.70, null)),
            Check("audio_unknown_not_promoted", Classify("unknown speaker statement", "unknown", null, null) == "uncertain_speech",
                Classify("unknown speaker statement", "unknown", null, null)),
            Check("confidence_decimal_normalized", Confidence("{\"c\":0.85}") == 85, Confidence("{\"c\":0.85}")?.ToString() ?? "null"),
            Check("confidence_percent_preserved", Confidence("{\"c\":85}") == 85, Confidence("{\"c\":85}")?.ToString() ?? "null"),
            Check("unverified_gift_follow_up_rejected", FastCoachAnalyzer.ContainsUnverifiedGiftFollowUp("稍后确认她到底刷了什么"), "audit_triggered"),
            Check("ordinary_content_not_misclassified_as_gift", !FastCoachAnalyzer.ContainsUnverifiedGiftFollowUp("继续当前内容，等待下一条明确信号"), "audit_not_triggered"),
        };
        // Passes only when the config is usable, the base URL matches ignoring case and trailing
        // slashes, and the model matches exactly. The evidence records only the host, the model,
        // the usable flag and whether a key is present, never the key itself.
        DoubaoBehaviorConfig behavior = DoubaoBehaviorConfig.Load(allowDpapiCredential: true);
        checks.Add(Check(
            "official_turbo_config_loaded",
            behavior.IsUsable && string.Equals(
                behavior.BaseUrl.TrimEnd('/'), "https://ark.cn-beijing.volces.com/api/v3", StringComparison.OrdinalIgnoreCase)
            && string.Equals(behavior.Model, "doubao-seed-2-1-turbo-260628", StringComparison.Ordinal),
            $"host={SafeHost(behavior.BaseUrl)};model={behavior.Model};usable={behavior.IsUsable};key_present={!string.IsNullOrWhiteSpace(behavior.ApiKey)}"));
        // A null ProcessPath becomes an empty string, so File.Exists is false and the hash field
        // is left empty.
        string processPath = Environment.ProcessPath ?? "";
        string assemblyPath = typeof(ShadowCommercialRegressionSimulation).Assembly.Location;
        var result = new
        {
            generated_at = DateTimeOffset.Now,
            process = processPath,
            process_sha256 = File.Exists(processPath) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(processPath))) : "",
            assembly = assemblyPath,
            assembly_sha256 = File.Exists(assemblyPath) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(assemblyPath))) : "",
            passed = checks.All(item => item.Passed),
            checks,
        };
        string output = Path.Combine(directory, "regression.json");
        File.WriteAllText(output, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine(output);
        return result.passed ? 0 : 1;
    }

    /// <summary>
    /// Fixes the status argument to "Success", so only the text, role and confidence inputs vary
    /// between checks.
    /// </summary>
    private static string Classify(string text, string role, double? roleConfidence, double? voiceprintSimilarity) =>
        AudioContentKindClassifier.Classify(text, "Success", role, roleConfidence, voiceprintSimilarity);

    /// <summary>
    /// Wraps a JSON snippet so GetConfidencePercent reads property "c". The checks expect both 0.85
    /// and 85 to yield 85.
    /// </summary>
    private static int? Confidence(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        return FastCoachAnalyzer.GetConfidencePercent(document.RootElement, "c");
    }

    /// <summary>
    /// Keeps only scheme, host and port, dropping any path. Any value that isn't an absolute URI
    /// becomes "invalid".
    /// </summary>
    private static string SafeHost(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ? uri.GetLeftPart(UriPartial.Authority) : "invalid";

    private static RegressionCheck Check(string name, bool passed, string evidence) =>
        new(name, passed, evidence);

    /// <summary>
    /// Serialized as an element of the report's checks array.
    /// </summary>
    private sealed record RegressionCheck(string Name, bool Passed, string Evidence);
}
