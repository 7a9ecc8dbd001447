using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LiveCoachAI.Windows;

/// <summary>
/// Detailed gate and AI-context traces, off unless LIVECOACH_DIAGNOSTIC_MODE is "true" (any case).
/// </summary>
internal static class DiagnosticMode
{
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        IncludeFields = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static bool IsEnabled => string.Equals(
        Environment.GetEnvironmentVariable("LIVECOACH_DIAGNOSTIC_MODE"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appends one JSON line to {capturesRoot}/diagnostic-trace.jsonl. Does nothing when disabled
    /// and never throws, so callers need not check IsEnabled first.
    /// </summary>
    public static void Trace(string capturesRoot, string category, string name, object payload)
    {
        if (!IsEnabled || string.IsNullOrWhiteSpace(capturesRoot)) return;
        try
        {
            var line = JsonSerializer.Serialize(new { timestamp_ms = TimeSyncEngine.GetTimestampMs(), category, name, payload }, JsonOptions);
            lock (Sync)
            {
                Directory.CreateDirectory(capturesRoot);
                File.AppendAllText(Path.Combine(capturesRoot, "diagnostic-trace.jsonl"), line + "\n", new UTF8Encoding(false));
            }
        }
        catch
        {
            // A trace that cannot be written is dropped; it must never stop the reminder pipeline.
        }
    }
}
