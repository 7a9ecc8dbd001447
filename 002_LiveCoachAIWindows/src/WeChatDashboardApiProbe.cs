/*
 * Captures the dashboard tab's JSON network traffic for a fixed time, flattens every captured body
 * into one table keyed by normalized property name, and fills a dashboard snapshot from it by
 * reflection. ProbeAsync attaches to the live page, notes JSON responses on
 * Network.responseReceived, starts a body read on Network.loadingFinished, waits out the capture
 * window, then hands all bodies to ParseSnapshot. ParseSnapshot, Read and Build call each other to
 * build nested records, and Scalar converts leaf values. The mapper then writes the snapshot out
 * as string signal keys.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LiveCoachAI.Windows;

/// <summary>
/// Watches the JSON responses the dashboard tab receives over the DevTools protocol for a while
/// and reads the dashboard figures out of them.
/// </summary>
internal sealed class WeChatDashboardApiProbe
{
    /// <summary>
    /// Cancellation during the wait or during any body read throws instead of returning a partial
    /// result, because ReadBodyAsync lets OperationCanceledException through.
    /// </summary>
    public async Task<WeChatApiProbeResult> ProbeAsync(TimeSpan captureDuration, bool reloadPage, CancellationToken cancellationToken)
    {
        var target = await DevToolsConnection.FindLivePageAsync(cancellationToken).ConfigureAwait(false);
        using var connection = await DevToolsConnection.ConnectAsync(target, cancellationToken).ConfigureAwait(false);
        // Holds JSON responses keyed by requestId from responseReceived until loadingFinished
        // removes them, so each request's body is read at most once.
        var responses = new ConcurrentDictionary<string, (string Url, int Status)>();
        var reads = new List<Task<(WeChatEndpointProbeResult Endpoint, string Body)>>();
        // Set to false under the reads lock once the window ends, so the list is copied at a fixed
        // point.
        var watching = true;
        connection.EventReceived += (method, parameters) =>
        {
            // Events whose params are not an object, or that carry no requestId, are ignored.
            if (!watching || parameters.ValueKind != JsonValueKind.Object || !parameters.TryGetProperty("requestId", out var id))
            {
                return;
            }

            var requestId = id.GetString() ?? "";
            if (method == "Network.responseReceived")
            {
                var response = parameters.GetProperty("response");
                // Only content types containing "json", such as "application/json", are kept;
                // other responses never reach a body read.
                if ((response.GetProperty("mimeType").GetString() ?? "").Contains("json"))
                {
                    // DevTools sends the status as a JSON number, so it is read as a double and
                    // truncated to int.
                    responses[requestId] = (response.GetProperty("url").GetString() ?? "", (int)response.GetProperty("status").GetDouble());
                }
            }
            else if (method == "Network.loadingFinished" && responses.TryRemove(requestId, out var seen))
            {
                // The handler and the copy after the wait both touch this list, so both take the
                // same lock.
                lock (reads)
                {
                    reads.Add(ReadBodyAsync(connection, requestId, seen.Url, seen.Status, cancellationToken));
                }
            }
        };
        // The handler is attached before Network.enable so no early event is missed, and enabling
        // comes before the reload so the reloaded requests are captured.
        await connection.SendAsync("Network.enable", null, cancellationToken).ConfigureAwait(false);
        if (reloadPage)
        {
            await connection.SendAsync("Page.reload", new { ignoreCache = true }, cancellationToken).ConfigureAwait(false);
        }

        await Task.Delay(captureDuration, cancellationToken).ConfigureAwait(false);
        Task<(WeChatEndpointProbeResult Endpoint, string Body)>[] started;
        lock (reads)
        {
            watching = false;
            started = reads.ToArray();
        }

        // Each read returns an error entry instead of throwing, so one failed body does not sink
        // the whole probe.
        var results = await Task.WhenAll(started).ConfigureAwait(false);
        // The latest response of each endpoint is kept; all bodies feed the snapshot, later ones winning.
        var endpoints = results.Select(item => item.Endpoint).GroupBy(item => item.EndpointKey).Select(group => group.Last()).ToList();
        // The capture duration is truncated to whole seconds, so 2.9 s is stored as 2.
        return new WeChatApiProbeResult(
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), target.Title, target.Url, target.WebSocketDebuggerUrl,
            reloadPage, (int)captureDuration.TotalSeconds, endpoints, ParseSnapshot(results.Select(item => item.Body)));
    }

    /// <summary>
    /// The JSON is written to a ".tmp" sibling and only copied over the fixed name once fully
    /// written. A cancel after writing leaves the previous file in place along with the ".tmp".
    /// </summary>
    public static async Task SaveLatestAsync(WeChatApiProbeResult result, string capturesDirectory, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(capturesDirectory);
        // Copies the session's serializer options and adds indentation, so the shared options are
        // not changed.
        var json = JsonSerializer.Serialize(result, new JsonSerializerOptions(LiveCoachSession.JsonOptions) { WriteIndented = true });
        var path = Path.Combine(capturesDirectory, "wechat_dashboard_api_latest.json");
        using (var writer = new StreamWriter(path + ".tmp", false, new UTF8Encoding(false)))
        {
            await writer.WriteAsync(json).ConfigureAwait(false);
        }

        cancellationToken.ThrowIfCancellationRequested();
        File.Copy(path + ".tmp", path, true);
        File.Delete(path + ".tmp");
    }

    /// <summary>
    /// On failure the entry carries the exception message and an empty body, which Collect later
    /// skips.
    /// </summary>
    private static async Task<(WeChatEndpointProbeResult Endpoint, string Body)> ReadBodyAsync(
        DevToolsConnection connection, string requestId, string url, int status, CancellationToken cancellationToken)
    {
        var key = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath.Trim('/') : url;
        try
        {
            var reply = await connection.SendAsync("Network.getResponseBody", new { requestId }, cancellationToken).ConfigureAwait(false);
            var base64 = reply.GetProperty("base64Encoded").GetBoolean();
            var raw = reply.GetProperty("body").GetString() ?? "";
            // Base64 bodies are decoded as UTF-8 before any length or preview is taken.
            var body = base64 ? Encoding.UTF8.GetString(Convert.FromBase64String(raw)) : raw;
            // The stored length counts characters of the decoded text, and the preview is its
            // first 400 characters.
            return (new WeChatEndpointProbeResult(key, url, status, body.Length, base64, "", body.Length > 400 ? body.Substring(0, 400) : body, Summarize(body)), body);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return (new WeChatEndpointProbeResult(key, url, status, 0, false, exception.Message, "", ""), "");
        }
    }

    /// <summary>
    /// Bodies that fail to parse, or whose root is not an object with properties, give "not_json".
    /// Otherwise the result looks like "fields=12: code,data,..." with at most eight keys, in the
    /// dictionary's enumeration order and with "[]" suffixes.
    /// </summary>
    private static string Summarize(string body)
    {
        var fields = Collect(new[] { body });
        return fields.Count == 0 ? "not_json" : $"fields={fields.Count}: " + string.Join(",", fields.Keys.Take(8));
    }

    /// <summary>
    /// Every property of every body is indexed by its name in lower case without underscores
    /// (arrays under name + "[]"), so camelCase and snake_case bodies, wrapped or not, both map
    /// onto the snapshot's property names. Series are arrays whose last point is the trend reading.
    /// </summary>
    internal static WeChatDashboardSnapshot ParseSnapshot(IEnumerable<string> bodies)
    {
        // For example, the property LiveObjectId looks up "liveobjectid", which matches either
        // "liveObjectId" or "live_object_id" in a body.
        var fields = Collect(bodies);
        var snapshot = new WeChatDashboardSnapshot();
        foreach (var property in typeof(WeChatDashboardSnapshot).GetProperties())
        {
            var value = Read(fields, Normalize(property.Name), property.PropertyType);
            // Properties with no value found keep whatever the new snapshot already holds.
            if (value is not null)
            {
                property.SetValue(snapshot, value);
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Later bodies overwrite earlier keys of the same normalized name. Within one body, a nested
    /// property overwrites an outer one of the same name.
    /// </summary>
    private static Dictionary<string, JsonElement> Collect(IEnumerable<string> bodies)
    {
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var body in bodies.Where(item => item.Length > 0))
        {
            try
            {
                // Text that is not valid JSON is skipped silently.
                using var document = JsonDocument.Parse(body);
                // The root is cloned because the JsonDocument is disposed when the using ends,
                // while the stored elements must outlive it.
                Collect(document.RootElement.Clone(), fields);
            }
            catch (JsonException)
            {
            }
        }

        return fields;
    }

    /// <summary>
    /// Recursion only enters objects. Arrays are stored whole and their items are not descended, so
    /// fields inside array items are reached only through Read's series branch.
    /// </summary>
    private static void Collect(JsonElement element, Dictionary<string, JsonElement> fields)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in element.EnumerateObject())
        {
            // For example, "online_watch_uv": [...] is stored as "onlinewatchuv[]". The parent key
            // is set before recursing, which lets a deeper duplicate replace it.
            fields[Normalize(property.Name) + (property.Value.ValueKind == JsonValueKind.Array ? "[]" : "")] = property.Value;
            Collect(property.Value, fields);
        }
    }

    /// <summary>
    /// For example, "Cumulative_Watch_UV" becomes "cumulativewatchuv".
    /// </summary>
    private static string Normalize(string name) => name.Replace("_", "").ToLowerInvariant();

    private static object? Read(Dictionary<string, JsonElement> fields, string name, Type type)
    {
        // A nullable type is matched by its underlying type, so int? is handled like int.
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target == typeof(WeChatTrendPoint))
        {
            // A missing or empty series gives null, leaving the trend point unset.
            if (!fields.TryGetValue(name + "[]", out var series) || series.GetArrayLength() == 0)
            {
                return null;
            }

            var point = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // Only the last item is flattened. For [{"value":3},{"value":5}] the point table is
            // {"value":5}, and an item that is not an object leaves it empty.
            Collect(series[series.GetArrayLength() - 1], point);
            // A point without its own step size takes "stepseconds" from the global table.
            if (!point.ContainsKey("stepseconds") && fields.TryGetValue("stepseconds", out var step))
            {
                point["stepseconds"] = step;
            }

            return Build(target, point);
        }

        if (target == typeof(WeChatComparisonMetric))
        {
            // A comparison metric must be an object under its own name; a scalar or an array there
            // counts as absent.
            if (!fields.TryGetValue(name, out var element) || element.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var metric = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            Collect(element, metric);
            return Build(target, metric);
        }

        // These three records are built from the whole table, so each of their parameters is
        // looked up globally rather than under a parent object.
        if (target == typeof(WeChatDashboardOverview) || target == typeof(WeChatTrendSnapshot) || target == typeof(WeChatLiveMessageSnapshot))
        {
            return Build(target, fields);
        }

        // A comparison metric's raw text and parsed number both come from the same value.
        return fields.TryGetValue(name, out var value) || fields.TryGetValue(Regex.Replace(name, "(raw|float)$", ""), out value)
            ? Scalar(value, target)
            : null;
    }

    /// <summary>Builds a positional record from its constructor's parameter names; null when no value was found.</summary>
    private static object? Build(Type type, Dictionary<string, JsonElement> fields)
    {
        // Single throws if the record type has anything other than exactly one public constructor.
        var constructor = type.GetConstructors().Single();
        var parameters = constructor.GetParameters();
        // Parameters go back through Read, so nested records and series are built recursively.
        var values = parameters.Select(parameter => Read(fields, Normalize(parameter.Name!), parameter.ParameterType)).ToArray();
        // When nothing matched, null is returned, so an absent record stays null instead of
        // becoming an all-default one.
        if (values.All(value => value is null))
        {
            return null;
        }

        for (var index = 0; index < values.Length; index++)
        {
            var parameterType = parameters[index].ParameterType;
            // Gaps are filled as follows: string becomes "", non-nullable value types get their
            // default (0, false), and nullable or reference types stay null. For (string LiveId,
            // int Count, long? Heat) with only Count found, the record is ("", Count, null).
            values[index] ??= parameterType == typeof(string) ? "" : parameterType.IsValueType && Nullable.GetUnderlyingType(parameterType) is null ? Activator.CreateInstance(parameterType) : null;
        }

        return constructor.Invoke(values);
    }

    /// <summary>Numbers may come as JSON numbers or text; "12.5%" reads as 0.125.</summary>
    private static object? Scalar(JsonElement value, Type target)
    {
        // A JSON null gives null, which the caller treats as not found.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Strings are trimmed, and other kinds use their raw JSON text, so the number 12 reads as
        // "12" and true reads as "true".
        var text = value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : value.GetRawText();
        if (target == typeof(string))
        {
            return text;
        }

        if (target == typeof(bool))
        {
            // "true"/"1" and "false"/"0" are accepted in any case; any other text gives null.
            return text.ToLowerInvariant() switch { "true" or "1" => true, "false" or "0" => false, _ => null };
        }

        // All trailing '%' characters are dropped before parsing. NumberStyles.Float allows a
        // sign, a decimal point and an exponent, but not thousands separators.
        if (!decimal.TryParse(text.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return null;
        }

        // "12.5%" parses as 12.5 and is divided to 0.125.
        number = text.EndsWith("%", StringComparison.Ordinal) ? number / 100 : number;
        // Casts truncate toward zero, so 3.9 becomes 3 for int. A decimal outside the target range
        // throws OverflowException, and target types not listed give null.
        return target == typeof(int) ? (int)number
            : target == typeof(long) ? (long)number
            : target == typeof(double) ? (double)number
            : target == typeof(decimal) ? number
            : null;
    }
}

/// <summary>Turns a dashboard snapshot into the wechat.* frame keys and a one-line log summary.</summary>
internal static class WeChatDashboardSignalMapper
{
    /// <summary>
    /// The status keys are written on every call, while data keys are written only when a snapshot
    /// exists. Without a snapshot the status reads "refreshing", "error" or "waiting" in that
    /// priority; with one it reads "stale" if an error is recorded, else "ok".
    /// </summary>
    public static void AddSignals(IDictionary<string, string> map, WeChatDashboardSnapshot? snapshot, WeChatApiCacheStatus status)
    {
        map[SignalMetadata.WeChatApiStatus] = snapshot is null
            ? status.IsRefreshing ? "refreshing" : status.LastError.Length > 0 ? "error" : "waiting"
            : status.LastError.Length > 0 ? "stale" : "ok";
        // bool.ToString writes "True" or "False".
        map[SignalMetadata.WeChatApiRefreshing] = status.IsRefreshing.ToString();
        map[SignalMetadata.WeChatApiLastSuccessMs] = status.LastSuccessMs?.ToString(CultureInfo.InvariantCulture) ?? "";
        map[SignalMetadata.WeChatApiEndpointCount] = status.LastEndpointCount.ToString(CultureInfo.InvariantCulture);
        map[SignalMetadata.WeChatApiError] = status.LastError;
        if (snapshot is null)
        {
            return;
        }

        void Put(string key, object? value)
        {
            // Null and empty values are skipped, so such a key keeps whatever the map already
            // held.
            if (value is not null && value is not "")
            {
                // Invariant culture keeps '.' as the decimal separator whatever the machine's
                // locale.
                map[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            }
        }

        void PutMetric(string key, WeChatComparisonMetric? metric)
        {
            // The raw text goes under the key itself and the parsed number under key +
            // ".last_window_float".
            Put(key, metric?.LastWindowValueRaw);
            Put(key + ".last_window_float", metric?.LastWindowValueFloat);
        }

        // The full snapshot is serialized with the session's shared options.
        map[SignalMetadata.WeChatApiSnapshotJson] = JsonSerializer.Serialize(snapshot, LiveCoachSession.JsonOptions);
        Put(SignalMetadata.WeChatLiveObjectId, snapshot.LiveObjectId);
        Put(SignalMetadata.WeChatLiveId, snapshot.LiveMessage?.LiveId);
        Put(SignalMetadata.WeChatAnchorNickname, snapshot.AnchorNickname);
        Put(SignalMetadata.WeChatLiveDescription, snapshot.LiveDescription);
        Put(SignalMetadata.WeChatTagName, snapshot.TagName);
        Put(SignalMetadata.WeChatIsShoppingEnabled, snapshot.IsShoppingEnabled);
        var overview = snapshot.Overview;
        Put(SignalMetadata.WeChatCurrentOnline, overview?.CurrentOnlineWatchUv);
        Put(SignalMetadata.WeChatCumulativeWatchUv, overview?.CumulativeWatchUv);
        Put(SignalMetadata.WeChatPeakOnline, overview?.PeakOnlineWatchUv);
        Put(SignalMetadata.WeChatAverageOnlinePerMinute, overview?.AverageOnlineWatchUvPerMinute);
        Put(SignalMetadata.WeChatAverageWatchSeconds, overview?.AverageWatchSecondsPerAudience);
        Put(SignalMetadata.WeChatImpressionUv, overview?.ImpressionUv);
        Put(SignalMetadata.WeChatImpressionPv, overview?.ImpressionPv);
        Put(SignalMetadata.WeChatCumulativeCommentPv, overview?.CumulativeCommentPv);
        Put(SignalMetadata.WeChatCumulativeCommentUv, overview?.CumulativeCommentUv);
        Put(SignalMetadata.WeChatCumulativeLikePv, overview?.CumulativeLikePv);
        Put(SignalMetadata.WeChatNewFollowUv, overview?.CumulativeNewFollowUv);
        Put(SignalMetadata.WeChatRewardUv, overview?.CumulativeRewardUv);
        Put(SignalMetadata.WeChatHotQuota, overview?.CumulativeHotQuota);
        var trend = snapshot.Trend;
        // Each trend key takes the Value of the last point of its series.
        Put(SignalMetadata.WeChatTrendOnline1m, trend?.OnlineWatchUv?.Value);
        Put(SignalMetadata.WeChatTrendNewWatch1m, trend?.NewWatchUv?.Value);
        Put(SignalMetadata.WeChatTrendLeave1m, trend?.LeavedWatchUv?.Value);
        Put(SignalMetadata.WeChatTrendCommentUv1m, trend?.CommentUv?.Value);
        Put(SignalMetadata.WeChatTrendLikePv1m, trend?.LikePv?.Value);
        Put(SignalMetadata.WeChatTrendHotQuota1m, trend?.HotQuota?.Value);
        PutMetric(SignalMetadata.WeChatEffectiveEntryRate5m, snapshot.EffectiveEntryRate);
        PutMetric(SignalMetadata.WeChatAverageWatchSeconds5m, snapshot.AverageWatchSeconds);
        PutMetric(SignalMetadata.WeChatCommentRate5m, snapshot.CommentRate);
        PutMetric(SignalMetadata.WeChatLikeRate5m, snapshot.LikeRate);
        var message = snapshot.LiveMessage;
        Put(SignalMetadata.WeChatLiveMsgCount, message?.MessageCount);
        Put(SignalMetadata.WeChatLiveOnlineContactCount, message?.OnlineContactCount);
        Put(SignalMetadata.WeChatLiveLikeCount, message?.LikeCount);
        Put(SignalMetadata.WeChatLiveHeatValue, message?.HeatValue);
        Put(SignalMetadata.WeChatLiveRewardWecoin, message?.RewardTotalAmountInWecoin);
        Put(SignalMetadata.WeChatLiveRewardHeat, message?.RewardTotalAmountInHeat);
        Put(SignalMetadata.WeChatLiveParticipantCount, message?.CurrentParticipantCount);
        Put(SignalMetadata.WeChatPkBoardCount, message?.NewPkMicInfoForBoardCount);
    }

    /// <summary>
    /// Null parts print as empty, as in "online= ".
    /// </summary>
    public static string BuildLogSummary(WeChatDashboardSnapshot snapshot) =>
        $"living={snapshot.IsLiving} live={snapshot.LiveObjectId} online={snapshot.Overview?.CurrentOnlineWatchUv} " +
        $"cumulative={snapshot.Overview?.CumulativeWatchUv} likes={snapshot.Overview?.CumulativeLikePv} " +
        $"comments={snapshot.Overview?.CumulativeCommentPv} heat={snapshot.Overview?.CumulativeHotQuota} " +
        $"reward_wecoin={snapshot.LiveMessage?.RewardTotalAmountInWecoin} new_watch_1m={snapshot.Trend?.NewWatchUv?.Value}";
}
