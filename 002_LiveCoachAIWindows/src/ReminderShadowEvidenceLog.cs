using System.Text;
using System.Text.Json;

namespace LiveCoachAI.Windows;

/// <summary>
/// Shadow runs append one JSON line per event ({timestampMs, event, pid, payload}) to
/// reminder_shadow_evidence.jsonl in the captures folder; outside shadow mode Write does nothing.
/// </summary>
internal sealed class ReminderShadowEvidenceLog
{
    // Fields are written too: some payloads are tuples, whose items are fields.
    private static readonly JsonSerializerOptions JsonOptions = new() { IncludeFields = true };
    private readonly object gate = new();
    private readonly bool enabled;

    public ReminderShadowEvidenceLog(string capturesRoot, bool enabled)
    {
        this.enabled = enabled;
        Path = System.IO.Path.Combine(capturesRoot, "reminder_shadow_evidence.jsonl");
    }

    public string Path { get; }

    public void Write(string eventName, object payload)
    {
        if (!enabled)
        {
            return;
        }

        var line = JsonSerializer.Serialize(
            new { timestampMs = TimeSyncEngine.GetAdjustedTimestampMs(TimeSources.System), @event = eventName, pid = Environment.ProcessId, payload },
            JsonOptions);
        lock (gate)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
            File.AppendAllText(Path, line + Environment.NewLine, new UTF8Encoding(false));
        }
    }
}
