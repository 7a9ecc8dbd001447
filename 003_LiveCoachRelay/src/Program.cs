using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Json;

namespace LiveCoachRelay;

/// <summary>
/// Single options instance so saved files and loaded files always agree on naming and null
/// handling.
/// </summary>
internal static class ProgramJson
{
    /// <summary>
    /// Shared by disk persistence and request parsing; snake_case names with case-insensitive
    /// reading let saved files and clients use either casing, and null fields are omitted from
    /// output.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };
}

internal sealed class RelayStateStore
{
    private readonly ConcurrentDictionary<string, AdviceSnapshot> snapshots;
    private readonly ConcurrentDictionary<string, LiveSignalSnapshot> signals;
    private readonly string path;
    private readonly string signalsPath;
    private readonly ConcurrentDictionary<string, BigBoardRequestSnapshot> bigBoardRequests = new();
    private readonly ConcurrentDictionary<string, BigBoardReportSnapshot> bigBoardReports = new();

    private RelayStateStore(string path, ConcurrentDictionary<string, AdviceSnapshot> snapshots, ConcurrentDictionary<string, LiveSignalSnapshot> signals)
    {
        this.path = path;
        this.snapshots = snapshots;
        this.signals = signals;
        var directory = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory;
        // Signals sit beside the advice file with "-signals" appended to its base name, for
        // example state.json gives state-signals.json; LoadSignals must derive the same name or
        // restarts lose signals.
        signalsPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(path) + "-signals.json");
    }

    /// <summary>
    /// Advice and signals are keyed separately, so a room that has only signals still counts; Union
    /// with ordinal comparison counts a room present in both dictionaries once.
    /// </summary>
    public int RoomCount => snapshots.Keys.Union(signals.Keys, StringComparer.Ordinal).Count();

    public static RelayStateStore Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, AdviceSnapshot>>(File.ReadAllText(path), ProgramJson.Options);
                if (loaded is not null)
                {
                    // Signals load independently of advice, so a missing or corrupt advice file
                    // still restores signals and the reverse.
                    return new RelayStateStore(path, new ConcurrentDictionary<string, AdviceSnapshot>(loaded), LoadSignals(path));
                }
            }
        }
        catch
        {
            // A corrupted runtime cache must never stop the live relay from starting.
        }
        return new RelayStateStore(path, new ConcurrentDictionary<string, AdviceSnapshot>(), LoadSignals(path));
    }

    private static ConcurrentDictionary<string, LiveSignalSnapshot> LoadSignals(string statePath)
    {
        try
        {
            var directory = Path.GetDirectoryName(statePath) ?? AppContext.BaseDirectory;
            var path = Path.Combine(directory, Path.GetFileNameWithoutExtension(statePath) + "-signals.json");
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, LiveSignalSnapshot>>(File.ReadAllText(path), ProgramJson.Options);
                if (loaded is not null)
                {
                    return new ConcurrentDictionary<string, LiveSignalSnapshot>(loaded);
                }
            }
        }
        catch
        {
        }
        return new ConcurrentDictionary<string, LiveSignalSnapshot>();
    }

    public AdviceSnapshot Publish(string room, AdvicePublishRequest request)
    {
        var now = DateTimeOffset.UtcNow;
        // Sequence is per room and starts at 1; the read-then-write is not atomic, so two
        // concurrent publishes to one room can both read the same previous value and produce the
        // same sequence, with the later write winning.
        var sequence = snapshots.TryGetValue(room, out var previous) ? previous.Sequence + 1 : 1;
        var snapshot = new AdviceSnapshot(
            room,
            request.ResolvedAdvice.Trim(),
            request.DeepStrategy?.Trim() ?? "",
            request.Source?.Trim() ?? "LiveCoachAI",
            request.LiveStatus?.Trim() ?? "",
            request.Viewers,
            request.Comments,
            request.Likes,
            request.Gifts,
            request.Heat,
            request.RevenueYuan,
            request.RecentComment?.Trim() ?? "",
            request.TimestampMs,
            now,
            sequence,
            request.Diagnosis?.Trim() ?? "",
            request.WhyItMatters?.Trim() ?? "",
            request.NextMove?.Trim() ?? "",
            request.TeleprompterLine?.Trim() ?? "",
            request.MomentumPraise?.Trim() ?? "",
            request.Visual,
            request.ReminderId?.Trim() ?? "",
            request.EventId?.Trim() ?? "",
            request.TargetAudienceId?.Trim() ?? "",
            request.EventType?.Trim() ?? "",
            request.Priority,
            request.CreatedAtMs,
            request.ExpiresAtMs,
            request.ReminderPhase?.Trim() ?? "main",
            Math.Max(1, request.ReminderVersion),
            request.ExpectsDirections,
            request.Directions,
            request.RevenueIsEstimated,
            request.RevenueEstimateBasis?.Trim() ?? "estimate_non_settlement");
        // The whole snapshot is replaced, never merged, so any field left out of a request comes
        // back as its default value rather than the prior one.
        snapshots[room] = snapshot;
        return snapshot;
    }

    public object GetResponse(string room)
    {
        snapshots.TryGetValue(room, out var snapshot);
        // Clamping at zero keeps a backward clock step from giving a negative age; a missing
        // snapshot has a null age and always counts as stale.
        long? ageMs = snapshot is null ? null : Math.Max(0, (long)(DateTimeOffset.UtcNow - snapshot.UpdatedAtUtc).TotalMilliseconds);
        return new
        {
            ok = true,
            room,
            snapshot,
            ageMs,
            stale = ageMs is null || ageMs.Value > 60_000
        };
    }

    public LiveSignalSnapshot PublishSignal(string room, LiveSignalUploadRequest request)
    {
        var now = DateTimeOffset.UtcNow;
        var sequence = signals.TryGetValue(room, out var previous) ? previous.Sequence + 1 : 1;
        var snapshot = new LiveSignalSnapshot(
            room,
            request.AnchorId?.Trim() ?? "",
            request.LiveId?.Trim() ?? "",
            request.Source?.Trim() ?? "anchor_embedded_api",
            request.IsLiving,
            request.Viewers,
            request.CumulativeViewers,
            request.CumulativeComments,
            request.NewFollowers,
            request.AverageWatchSeconds,
            request.Likes,
            request.Heat,
            request.Participants,
            request.PkBoardCount,
            (request.Comments ?? Array.Empty<LiveSignalComment>()).TakeLast(40).ToArray(),
            (request.Gifts ?? Array.Empty<LiveSignalGift>()).TakeLast(30).ToArray(),
            request.TimestampMs,
            now,
            sequence);
        signals[room] = snapshot;
        return snapshot;
    }

    public object GetSignalResponse(string room)
    {
        signals.TryGetValue(room, out var snapshot);
        long? ageMs = snapshot is null ? null : Math.Max(0, (long)(DateTimeOffset.UtcNow - snapshot.UpdatedAtUtc).TotalMilliseconds);
        return new { ok = true, room, snapshot, ageMs, stale = ageMs is null || ageMs.Value > 15_000 };
    }

    public BigBoardRequestSnapshot PublishBigBoardRequest(string room, BigBoardRequestUpload request)
    {
        // Overview requests and reports live only in memory, are never saved, and start again at
        // sequence 1 after a restart.
        var sequence = bigBoardRequests.TryGetValue(room, out var previous) ? previous.Sequence + 1 : 1;
        var snapshot = new BigBoardRequestSnapshot(room, request.RequestId.Trim(), request.RequestedAtMs, DateTimeOffset.UtcNow, sequence);
        bigBoardRequests[room] = snapshot;
        return snapshot;
    }
    public object GetBigBoardRequestResponse(string room)
    {
        bigBoardRequests.TryGetValue(room, out var request);
        return new { ok = true, room, request };
    }
    public BigBoardReportSnapshot PublishBigBoardReport(string room, BigBoardReportUpload request)
    {
        var sequence = bigBoardReports.TryGetValue(room, out var previous) ? previous.Sequence + 1 : 1;
        var snapshot = new BigBoardReportSnapshot(room, request.RequestId.Trim(), request.Status.Trim(), request.Model?.Trim() ?? "", request.GeneratedAtMs, request.DataCutoffMs, request.LatencyMs, request.Report, request.Error?.Trim() ?? "", DateTimeOffset.UtcNow, sequence);
        bigBoardReports[room] = snapshot;
        return snapshot;
    }
    public object GetBigBoardReportResponse(string room, string? requestId)
    {
        bigBoardReports.TryGetValue(room, out var report);
        // With a request id given, a report for a different request is hidden rather than
        // returned, so a caller never reads an older request's result as its own; a blank id
        // returns whatever report is latest.
        if (report is not null && !string.IsNullOrWhiteSpace(requestId) && !string.Equals(report.RequestId, requestId, StringComparison.Ordinal))
        {
            report = null;
        }
        return new { ok = true, room, report };
    }

    /// <summary>
    /// Lists only rooms that have advice, newest first; rooms with only signals are left out here
    /// even though RoomCount includes them.
    /// </summary>
    public object GetRooms() => snapshots.Values
        .OrderByDescending(snapshot => snapshot.UpdatedAtUtc)
        .Select(snapshot => new
        {
            snapshot.Room,
            snapshot.Sequence,
            snapshot.UpdatedAtUtc,
            snapshot.Source,
            snapshot.Advice
        })
        .ToArray();

    /// <summary>
    /// Both dictionaries are copied into plain Dictionary instances before serializing, so the JSON
    /// holds a point-in-time copy while publishes continue.
    /// </summary>
    public void SaveQuietly()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppContext.BaseDirectory);
            var json = JsonSerializer.Serialize(snapshots.ToDictionary(pair => pair.Key, pair => pair.Value), ProgramJson.Options);
            // The advice file is written first; a failure there skips the signals write too,
            // leaving the older signals file in place.
            File.WriteAllText(path, json);
            var signalJson = JsonSerializer.Serialize(signals.ToDictionary(pair => pair.Key, pair => pair.Value), ProgramJson.Options);
            File.WriteAllText(signalsPath, signalJson);
        }
        catch
        {
            // Memory remains the live source of truth even if a disk write fails.
        }
    }
}
