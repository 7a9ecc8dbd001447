/*
 * Returns a callback that appends each audience relationship record as one snake_case JSON line to
 * a file under the captures folder. A per-sink lock serializes writes, and failures are logged
 * rather than thrown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveCoachAI.Windows;

internal static class AudienceRelationshipEvidenceStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public static Action<AudienceRelationshipEvidenceRecord> CreateSink(string capturesRoot)
    {
        var path = Path.Combine(capturesRoot, "audience_relationship.jsonl");
        // The lock belongs to this sink only, so two sinks on the same folder do not block each
        // other.
        var sync = new object();
        return record =>
        {
            try
            {
                lock (sync)
                {
                    // Called on every write, so the folder is recreated if it was removed after
                    // the sink was made.
                    Directory.CreateDirectory(capturesRoot);
                    File.AppendAllText(path, JsonSerializer.Serialize(record, JsonOptions) + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                // Swallowing the exception keeps a failed write from reaching the caller.
                LiveSyncTestLog.Write("AudienceRelationshipEvidenceFailed", LiveSyncTestLog.Clean(ex.Message));
            }
        };
    }
}
