/*
 * Runs an HTTP relay that keeps, per room, the latest coaching advice, the latest live signal
 * upload, and the latest big-board request and report, and writes anchor session uploads to disk
 * as JSON files. RunAsync loads RelayStateStore from the state path and accepts requests on an
 * HttpListener. It hands each request to HandleAsync on the thread pool, which checks the key
 * header and lets RouteAsync match method and path segments to a store call. All handlers share
 * the advice and signal maps, which are written to two JSON files after each advice or signal POST
 * and again on shutdown; big-board state lives only in memory. Each publish gives the room's new
 * snapshot a sequence one past the one it replaces, starting at 1.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;

namespace LiveCoachRelay;

/// <summary>
/// Shared serializer settings for disk state, request bodies and responses alike, so snake_case
/// names such as request_id map to the PascalCase record members and null members are left out of
/// written JSON.
/// </summary>
internal static class ProgramJson
{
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
    /// <summary>
    /// Latest advice per room, keyed by the unescaped room segment of the URL; persisted to path.
    /// </summary>
    private readonly ConcurrentDictionary<string, AdviceSnapshot> snapshots;
    /// <summary>
    /// Latest signal upload per room; persisted to signalsPath.
    /// </summary>
    private readonly ConcurrentDictionary<string, LiveSignalSnapshot> signals;
    private readonly string path;
    /// <summary>
    /// Sibling file derived from path, e.g. state/relay.json gives state/relay-signals.json.
    /// </summary>
    private readonly string signalsPath;
    /// <summary>
    /// Big-board requests and reports start empty on every load and SaveQuietly does not write
    /// them, so they are gone once the process stops.
    /// </summary>
    private readonly ConcurrentDictionary<string, BigBoardRequestSnapshot> bigBoardRequests = new();
    private readonly ConcurrentDictionary<string, BigBoardReportSnapshot> bigBoardReports = new();

    /// <summary>
    /// Reached only through Load, which supplies the two maps already read from disk or new empty
    /// ones.
    /// </summary>
    private RelayStateStore(string path, ConcurrentDictionary<string, AdviceSnapshot> snapshots, ConcurrentDictionary<string, LiveSignalSnapshot> signals)
    {
        this.path = path;
        this.snapshots = snapshots;
        this.signals = signals;
        // A bare file name such as relay.json gives an empty directory here, so Combine puts the
        // signals file beside it; only a null result falls back to the app base directory.
        var directory = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory;
        signalsPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(path) + "-signals.json");
    }

    /// <summary>
    /// Counts each room known from advice or signals once: advice for a and b plus signals for b
    /// and c gives 3.
    /// </summary>
    public int RoomCount => snapshots.Keys.Union(signals.Keys, StringComparer.Ordinal).Count();

    /// <summary>
    /// A read or parse failure of the advice file falls back to an empty advice map, while signals
    /// are loaded on their own, so one bad file does not drop the other.
    /// </summary>
    public static RelayStateStore Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, AdviceSnapshot>>(File.ReadAllText(path), ProgramJson.Options);
                // A file holding the JSON literal null deserializes to null and is treated like a
                // missing file.
                if (loaded is not null)
                {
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
            // Must build the same name as the constructor's signalsPath, or saved signals would
            // not be read back on the next start.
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

    /// <summary>
    /// Builds a whole new snapshot and swaps it in, trimming text and filling absent fields with
    /// defaults such as the "LiveCoachAI" source and the "main" phase, so a reader sees either the
    /// old snapshot or the new one.
    /// </summary>
    public AdviceSnapshot Publish(string room, AdvicePublishRequest request)
    {
        var now = DateTimeOffset.UtcNow;
        // Counts publishes per room: 1, then 2, 3 and so on, carrying on from a sequence loaded
        // from disk after a restart.
        var sequence = snapshots.TryGetValue(room, out var previous) ? previous.Sequence + 1 : 1;
        // Math.Max in the arguments lifts a reminder version of 0 or less to 1.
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
        // The indexer inserts or overwrites, so the last publish for a room wins.
        snapshots[room] = snapshot;
        return snapshot;
    }

    public object GetResponse(string room)
    {
        snapshots.TryGetValue(room, out var snapshot);
        // Clamped at 0 so a stored time ahead of the current clock reads as age 0 rather than
        // negative.
        long? ageMs = snapshot is null ? null : Math.Max(0, (long)(DateTimeOffset.UtcNow - snapshot.UpdatedAtUtc).TotalMilliseconds);
        // A room without advice still answers ok and counts as stale; with the null-ignoring
        // options its snapshot and ageMs members are omitted from the JSON. Advice aged 60,001 ms
        // is also stale.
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
        // Same per-room counting as Publish, kept separately for signals.
        var sequence = signals.TryGetValue(room, out var previous) ? previous.Sequence + 1 : 1;
        // Only the last 40 comments and the last 30 gifts of an upload are kept and a missing list
        // becomes empty; an upload of 55 comments keeps items 16 to 55.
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
        // Signals count as stale after 15 seconds, a quarter of the advice limit.
        return new { ok = true, room, snapshot, ageMs, stale = ageMs is null || ageMs.Value > 15_000 };
    }

    public BigBoardRequestSnapshot PublishBigBoardRequest(string room, BigBoardRequestUpload request)
    {
        // Sequenced per room like advice, but restarting from 1 after each process start because
        // nothing is loaded.
        var sequence = bigBoardRequests.TryGetValue(room, out var previous) ? previous.Sequence + 1 : 1;
        var snapshot = new BigBoardRequestSnapshot(room, request.RequestId.Trim(), request.RequestedAtMs, DateTimeOffset.UtcNow, sequence);
        bigBoardRequests[room] = snapshot;
        return snapshot;
    }
    /// <summary>
    /// Before any request arrives the answer is ok with the request member omitted, since null
    /// members are not written.
    /// </summary>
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
    /// <summary>
    /// With a request_id filter, a poller waiting on one id gets no report while the room still
    /// holds the report for an earlier id; a blank or absent filter returns the latest report as
    /// is.
    /// </summary>
    public object GetBigBoardReportResponse(string room, string? requestId)
    {
        bigBoardReports.TryGetValue(room, out var report);
        // Ordinal comparison, so ids differing only in case do not match.
        if (report is not null && !string.IsNullOrWhiteSpace(requestId) && !string.Equals(report.RequestId, requestId, StringComparison.Ordinal))
        {
            report = null;
        }
        return new { ok = true, room, report };
    }

    /// <summary>
    /// Lists only rooms that have advice, newest update first; rooms known only from signals or
    /// big-board state do not appear.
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

    public void SaveQuietly()
    {
        try
        {
            // The full path is resolved first so a bare file name still yields a directory to
            // create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? AppContext.BaseDirectory);
            // Advice is written before signals; if this write fails, the shared catch skips the
            // signals write as well.
            var json = JsonSerializer.Serialize(snapshots.ToDictionary(pair => pair.Key, pair => pair.Value), ProgramJson.Options);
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

/// <summary>
/// Serves RelayStateStore on one HttpListener at RelayOptions.Prefix until Ctrl+C or SIGTERM;
/// the routes and the key header are listed in the README.
/// </summary>
internal static class Program
{
    /// <summary>
    /// With a non-empty RelayOptions.Key, a request without this header holding the key gets 401.
    /// </summary>
    public const string KeyHeader = "X-LiveCoach-Relay-Key";

    /// <summary>
    /// SIGINT and SIGTERM both cancel the token and set Cancel so the runtime does not end the
    /// process at once, which lets RunAsync stop the listener and save state.
    /// </summary>
    public static async Task Main(string[] args)
    {
        using var stopping = new CancellationTokenSource();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopping.Cancel(); });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopping.Cancel(); });
        await RunAsync(args, stopping.Token);
    }

    public static async Task RunAsync(string[] args, CancellationToken stopping)
    {
        // From the arguments come the prefix, state path, key, public URL and anchor root used
        // below.
        var options = RelayOptions.From(args);
        var store = RelayStateStore.Load(options.StatePath);
        using var listener = new HttpListener();
        listener.Prefixes.Add(options.Prefix);
        listener.Start();
        Console.WriteLine($"LiveCoachRelay listening on {options.Prefix} public {options.PublicBaseUrl} rooms {store.RoomCount}");
        // Cancelling stops the listener, making the pending GetContextAsync throw; the filter
        // below swallows only that case, so other listener errors propagate out of RunAsync.
        using (stopping.Register(listener.Stop))
        {
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    // Each request runs on its own task that is not awaited, so a slow client does
                    // not hold up the accept loop.
                    _ = Task.Run(() => HandleAsync(context, options, store));
                }
                catch (Exception) when (stopping.IsCancellationRequested)
                {
                }
            }
        }
        // A last save on shutdown keeps the advice and signal maps on disk.
        store.SaveQuietly();
    }

    private static async Task HandleAsync(HttpListenerContext context, RelayOptions options, RelayStateStore store)
    {
        int status;
        object answer;
        // The key check runs before routing, so with a key set no body is read or stored for a
        // request without the right header; an empty key turns the check off.
        try
        {
            (status, answer) = options.Key.Length > 0 && context.Request.Headers[KeyHeader] != options.Key
                ? (401, new { ok = false, error = "missing or wrong " + KeyHeader })
                : await RouteAsync(context.Request, options, store);
        }
        catch (Exception exception)
        {
            // A body that does not parse, or lacks what the store needs, answers 400 and the
            // listener goes on serving.
            (status, answer) = (400, new { ok = false, error = exception.Message });
        }
        // The answer is serialized before writing so Content-Length can be set ahead of the body.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(answer, ProgramJson.Options);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private static async Task<(int, object)> RouteAsync(HttpListenerRequest http, RelayOptions options, RelayStateStore store)
    {
        // Splits into unescaped segments with outer slashes dropped, so
        // /api/rooms/desk%201/advice/ becomes api, rooms, "desk 1", advice.
        var path = http.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        // List patterns need the exact segment count, so extra segments fall to the null arm and a
        // 404, and a POST body is read only after its pattern matches; only advice and signal
        // POSTs go through Saved.
        object? answer = (http.HttpMethod, path) switch
        {
            ("GET", ["api", "rooms"]) => new { ok = true, rooms = store.GetRooms() },
            ("POST", ["api", "rooms", var room, "advice"]) => Saved(store, new { ok = true, room, snapshot = store.Publish(room, await ReadAsync<AdvicePublishRequest>(http)) }),
            ("GET", ["api", "rooms", var room, "advice"]) => store.GetResponse(room),
            ("POST", ["api", "rooms", var room, "signals"]) => Saved(store, new { ok = true, room, snapshot = store.PublishSignal(room, await ReadAsync<LiveSignalUploadRequest>(http)) }),
            ("GET", ["api", "rooms", var room, "signals"]) => store.GetSignalResponse(room),
            ("POST", ["api", "rooms", var room, "bigboard", "request"]) => new { ok = true, room, request = store.PublishBigBoardRequest(room, await ReadAsync<BigBoardRequestUpload>(http)) },
            ("GET", ["api", "rooms", var room, "bigboard", "request"]) => store.GetBigBoardRequestResponse(room),
            ("POST", ["api", "rooms", var room, "bigboard", "report"]) => new { ok = true, room, report = store.PublishBigBoardReport(room, await ReadAsync<BigBoardReportUpload>(http)) },
            ("GET", ["api", "rooms", var room, "bigboard", "report"]) => store.GetBigBoardReportResponse(room, http.QueryString["request_id"]),
            ("POST", ["api", "anchor-sessions"]) => await SaveAnchorSessionAsync(options.AnchorRoot, await ReadAsync<AnchorSessionUploadRequest>(http)),
            _ => null
        };
        // The null arm is the only way to a 404; every matched route answers 200.
        return answer is null ? (404, new { ok = false, error = $"no route {http.HttpMethod} {http.Url.AbsolutePath}" }) : (200, answer);
    }

    /// <summary>
    /// A body of the literal null becomes a JsonException, which HandleAsync answers with 400.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpListenerRequest http) =>
        await JsonSerializer.DeserializeAsync<T>(http.InputStream, ProgramJson.Options) ?? throw new JsonException("The body is null.");

    /// <summary>
    /// The publish has already run when this is called, since its answer argument is built first,
    /// so the save includes that change.
    /// </summary>
    private static object Saved(RelayStateStore store, object answer)
    {
        store.SaveQuietly();
        return answer;
    }

    /// <summary>
    /// Writes each JSON part the upload carries, and its video list, to
    /// AnchorRoot/{anchor_id}/{session_id}/{part}.json; the videos themselves stay with the client.
    /// </summary>
    private static async Task<object> SaveAnchorSessionAsync(string anchorRoot, AnchorSessionUploadRequest upload)
    {
        var directory = Path.Combine(anchorRoot, upload.AnchorId, upload.SessionId);
        // Creates any missing parent folders too and leaves existing ones as they are.
        Directory.CreateDirectory(directory);
        var parts = new Dictionary<string, object?>
        {
            ["profile"] = upload.Profile,
            ["style_card"] = upload.StyleCard,
            ["operating_model"] = upload.OperatingModel,
            ["session_plan"] = upload.SessionPlan,
            ["trigger_policy"] = upload.TriggerPolicy,
            ["profile_draft"] = upload.ProfileDraft,
            ["upload_status"] = upload.UploadStatus,
            ["videos"] = upload.Videos
        };
        var files = new List<string>();
        // Parts left null write no file and are not listed, so an earlier file of that name in the
        // session folder keeps its old contents.
        foreach (var (name, part) in parts.Where(pair => pair.Value is not null))
        {
            await File.WriteAllTextAsync(Path.Combine(directory, name + ".json"), JsonSerializer.Serialize(part, ProgramJson.Options));
            files.Add(name + ".json");
        }
        // Files lists only the names written by this call.
        return new { ok = true, anchorId = upload.AnchorId, sessionId = upload.SessionId, directory, files };
    }
}

/// <summary>
/// The relay's copy of one reply direction the coach offers with a reminder.
/// </summary>
internal sealed record ReminderDirectionSnapshot(string DirectionType, string ApplicableWhen, string ActionText, string ExampleText, int Rank);

/// <summary>
/// One viewer comment; PublishSignal keeps at most the last 40 from an upload.
/// </summary>
internal sealed record LiveSignalComment(string UserName, string Content);

/// <summary>
/// One gift entry; PublishSignal keeps at most the last 30 from an upload.
/// </summary>
internal sealed record LiveSignalGift(string GiftName, int Count, double Value);

/// <summary>
/// Figures are nullable, so one the anchor's client could not read stays apart from a real 0.
/// </summary>
internal sealed record LiveSignalUploadRequest(
    string AnchorId,
    string LiveId,
    string Source,
    bool? IsLiving,
    int? Viewers,
    int? CumulativeViewers,
    int? CumulativeComments,
    int? NewFollowers,
    int? AverageWatchSeconds,
    int? Likes,
    int? Heat,
    int? Participants,
    int? PkBoardCount,
    IReadOnlyList<LiveSignalComment>? Comments,
    IReadOnlyList<LiveSignalGift>? Gifts,
    long TimestampMs);

/// <summary>
/// Stored form of a signal upload, adding room, receipt time and sequence; PublishSignal always
/// sets the comment and gift lists, using empty arrays when none were sent.
/// </summary>
internal sealed record LiveSignalSnapshot(
    string Room,
    string AnchorId,
    string LiveId,
    string Source,
    bool? IsLiving,
    int? Viewers,
    int? CumulativeViewers,
    int? CumulativeComments,
    int? NewFollowers,
    int? AverageWatchSeconds,
    int? Likes,
    int? Heat,
    int? Participants,
    int? PkBoardCount,
    IReadOnlyList<LiveSignalComment> Comments,
    IReadOnlyList<LiveSignalGift> Gifts,
    long TimestampMs,
    DateTimeOffset UpdatedAtUtc,
    long Sequence);

/// <summary>
/// A client asks for a big-board report; RequestId is trimmed and later matched against reports.
/// </summary>
internal sealed record BigBoardRequestUpload(string RequestId, long RequestedAtMs);

/// <summary>
/// Latest big-board request for a room, stamped with receipt time and sequence.
/// </summary>
internal sealed record BigBoardRequestSnapshot(string Room, string RequestId, long RequestedAtMs, DateTimeOffset UpdatedAtUtc, long Sequence);

/// <summary>
/// Report stays raw JSON so any report shape passes through unchanged.
/// </summary>
internal sealed record BigBoardReportUpload(
    string RequestId,
    string Status,
    string? Model,
    long GeneratedAtMs,
    long DataCutoffMs,
    long LatencyMs,
    JsonElement? Report,
    string? Error);

/// <summary>
/// Latest report for a room; Model and Error are trimmed and empty when absent.
/// </summary>
internal sealed record BigBoardReportSnapshot(
    string Room,
    string RequestId,
    string Status,
    string Model,
    long GeneratedAtMs,
    long DataCutoffMs,
    long LatencyMs,
    JsonElement? Report,
    string Error,
    DateTimeOffset UpdatedAtUtc,
    long Sequence);
