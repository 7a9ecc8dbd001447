using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LiveCoachAI.Windows;

/// <summary>
/// Reads the live console page open in Chrome (DevTools port 9222) into signal frames, and holds
/// the current advice. Events are raised on the thread whose SynchronizationContext was current
/// when the session was built or first driven (the UI thread).
/// </summary>
internal sealed class LiveCoachSession
{
    private const string SafeHint = "继续当前内容，等待下一条明确信号";
    internal static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly object sync = new();
    private readonly WeChatDashboardApiSnapshotCache dashboardCache = new();
    private readonly Dictionary<string, long> seenComments = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> seenGifts = new(StringComparer.Ordinal);
    private SynchronizationContext? uiContext = SynchronizationContext.Current;
    private string liveSessionId = "";
    private bool collecting;
    private volatile SignalFrame currentFrame = new(
        0, Array.Empty<string>(), 0, 0, "unknown",
        new Dictionary<string, string> { [SignalMetadata.Collecting] = bool.FalseString },
        0, 0, TimeSources.System, "Mock");
    private volatile AdviceEvent? currentAdvice;

    public event Action<SignalFrame>? SignalFramePublished;
    public event Action<AdviceEvent>? AdvicePublished;

    public SignalFrame CurrentFrame => currentFrame;
    public AdviceEvent? CurrentAdvice => currentAdvice;

    public void ResetAdvice(string reason)
    {
        currentAdvice = null;
        LiveSyncTestLog.Write("AdviceReset", "reason=" + LiveSyncTestLog.Clean(reason));
    }

    public void SetCollecting(bool collecting)
    {
        uiContext ??= SynchronizationContext.Current;
        this.collecting = collecting;
    }

    /// <summary>
    /// One read of the live page. On failure a status frame (source "system", previous figures)
    /// carries the error to the UI, and the exception is rethrown.
    /// </summary>
    public async Task CaptureAsync(CancellationToken cancellationToken)
    {
        uiContext ??= SynchronizationContext.Current;
        try
        {
            var (title, text) = await ReadLivePageAsync(cancellationToken);
            var page = ParsePageText(title, text);
            var frame = BuildFrame(
                page,
                dashboardCache.GetLatestOrStartRefresh(),
                dashboardCache.GetStatus(),
                TimeSyncEngine.GetAdjustedTimestampMs(TimeSources.Metrics));
            Publish(frame);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            var previous = currentFrame;
            var map = previous.KeywordMap.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
            map[SignalMetadata.ProviderStatus] = "无法读取 Chrome 调试端口 9222 上的直播页";
            map[SignalMetadata.ProviderError] = exception.Message;
            map[SignalMetadata.Collecting] = collecting.ToString();
            LiveSyncTestLog.Write("ChromeReadError", LiveSyncTestLog.Clean(exception.Message));
            Publish(previous with { KeywordMap = map, Source = TimeSources.System });
            throw;
        }
    }

    /// <summary>
    /// Asks the model for one line on the current frame. On any failure a safe hint is published
    /// and the exception is rethrown.
    /// </summary>
    public async Task GenerateAdviceAsync()
    {
        var frame = currentFrame;
        try
        {
            var config = DoubaoBehaviorConfig.Load();
            if (!config.IsUsable)
            {
                throw new InvalidOperationException("model API key is not configured");
            }

            string Get(string key) => frame.KeywordMap.TryGetValue(key, out var value) ? value : "";
            var facts = new
            {
                live_status = frame.LiveStatus,
                title = Get(SignalMetadata.LiveTitle),
                duration = Get(SignalMetadata.LiveDuration),
                viewers = frame.ViewerCount,
                likes = frame.LikeCount,
                gifts = frame.GiftCount,
                heat = Get(SignalMetadata.MetricHeat),
                recent_comments = frame.CommentList.TakeLast(8).ToArray()
            };
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var reply = await FastCoachAnalyzer.SendChatAsync(
                config,
                config.Model,
                "【提词主句】你是直播教练。只根据用户给出的直播间数据，为主播写一句可以直接说出口的话（不超过90字），不提观众等级和贡献。只输出 JSON：{\"diagnosis\":\"当前直播间\",\"why_it_matters\":\"观众感受与可能收益\",\"next_move\":\"执行情绪\",\"teleprompter_line\":\"话术\"}",
                JsonSerializer.Serialize(facts),
                160,
                0.6,
                timeout.Token);
            if (!reply.Success)
            {
                throw new InvalidOperationException($"model call failed: {reply.Status} {reply.Error}");
            }

            var content = reply.Content;
            var start = content.IndexOf('{');
            using var advice = JsonDocument.Parse(start < 0 ? content : content.Substring(start, content.LastIndexOf('}') - start + 1));
            string Field(string name) => advice.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
            var line = Field("teleprompter_line");
            if (line.Length == 0)
            {
                throw new FormatException("model reply has no teleprompter_line");
            }

            PublishExternalAdvice(line, "ManualAdvice", Field("diagnosis"), Field("why_it_matters"), Field("next_move"), line, "", "", "", "", "", 0, 0, "main", 1, false);
        }
        catch (Exception exception)
        {
            LiveSyncTestLog.Write("ManualAdviceFailed", LiveSyncTestLog.Clean(exception.Message));
            PublishExternalAdvice(SafeHint, "SafeHint", "建议服务暂时不可用", "", SafeHint, SafeHint, "", "", "", "", "", 0, 0, "main", 1, false);
            throw;
        }
    }

    public AdviceEvent PublishExternalAdvice(string advice, string source, string diagnosis, string whyItMatters, string nextMove, string teleprompterLine, string momentumPraise, string eventType, string reminderId, string eventId, string targetAudienceId, int priority, long expiresAtMs, string reminderPhase, int reminderVersion, bool expectsDirections, IReadOnlyList<ReminderDirectionPayload>? directions = null)
    {
        var timestampMs = TimeSyncEngine.GetAdjustedTimestampMs(TimeSources.Advice);
        var adviceEvent = new AdviceEvent(
            advice, currentFrame, timestampMs, TimeSyncEngine.GetTimeBucket(timestampMs), source,
            diagnosis, whyItMatters, nextMove, teleprompterLine, momentumPraise, eventType, reminderId, eventId,
            targetAudienceId, priority, expiresAtMs, reminderPhase, reminderVersion, expectsDirections, directions);
        currentAdvice = adviceEvent;
        Raise(AdvicePublished, adviceEvent);
        return adviceEvent;
    }

    /// <summary>
    /// Turns one page reading into a frame. Comments and gift messages are keyed by their text and
    /// their occurrence in the visible list; a key keeps the time it was first seen, and the seen
    /// keys start over when the live session id changes.
    /// </summary>
    internal SignalFrame BuildFrame(LivePageSnapshot page, WeChatDashboardSnapshot? dashboard, WeChatApiCacheStatus apiStatus, long nowMs)
    {
        lock (sync)
        {
            var sessionChanged = page.LiveSessionId.Length > 0 && page.LiveSessionId != liveSessionId;
            if (sessionChanged)
            {
                liveSessionId = page.LiveSessionId;
                seenComments.Clear();
                seenGifts.Clear();
            }

            var fresh = 0;
            var comments = page.Comments.Select(comment => comment with { TimestampMs = FirstSeen(seenComments, comment.Key, nowMs, ref fresh) }).ToList();
            var ignored = 0;
            var recentGifts = page.RecentGifts.Select((gift, index) => gift with
            {
                TimestampMs = FirstSeen(seenGifts, $"{gift.UserName}|{gift.GiftName}|{gift.Quantity}|{gift.Value}#{page.RecentGifts.Take(index).Count(other => other == gift)}", nowMs, ref ignored)
            }).ToList();
            var snapshot = new ChromeSnapshot(
                page.Title, page.LiveTitle, page.LiveStartTime, page.LiveDuration, page.LiveIdentity, page.LiveChannelName,
                page.LiveMethod, page.LiveSessionId, page.Text, page.ViewerCount, page.TotalViewerCount, page.LikeCount,
                page.GiftCount, page.HeatCount, page.EstimatedRevenueYuan, page.LiveStatus, comments, page.Gifts,
                page.CommercePanelText, recentGifts, page.SessionGifts, page.OnlineAudience);
            var map = BuildKeywordMap(snapshot, sessionChanged, seenComments.Count, fresh);
            map[SignalMetadata.ProviderStatus] = (page.LivePageReady ? "已读取直播页：" : "已连接 Chrome，页面上未找到直播数据：") + page.Title;
            WeChatDashboardSignalMapper.AddSignals(map, dashboard, apiStatus);
            return new SignalFrame(
                snapshot.ViewerCount, comments.Select(comment => comment.DisplayText).ToList(), snapshot.LikeCount,
                snapshot.GiftCount, snapshot.LiveStatus ?? "unknown", map, nowMs, TimeSyncEngine.GetTimeBucket(nowMs),
                TimeSources.Metrics, "DevTools");
        }
    }

    private Dictionary<string, string> BuildKeywordMap(ChromeSnapshot snapshot, bool sessionChanged, int commentCount, int freshCount)
    {
        var giftWecoin = snapshot.SessionGifts.Sum(gift => gift.Value);
        var map = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [SignalMetadata.Collecting] = collecting.ToString(),
            [SignalMetadata.ProviderError] = "",
            [SignalMetadata.PageTitle] = snapshot.Title ?? "",
            [SignalMetadata.RawPageText] = Truncate(snapshot.Text ?? "", 4000),
            [SignalMetadata.RawEngagement] = $"点赞 {snapshot.LikeCount} / 礼物 {snapshot.GiftCount} / 热度 {snapshot.HeatCount}",
            [SignalMetadata.LiveSessionId] = snapshot.LiveSessionId ?? "",
            [SignalMetadata.LiveSessionChanged] = sessionChanged.ToString(),
            [SignalMetadata.LiveTitle] = snapshot.LiveTitle ?? "",
            [SignalMetadata.LiveStartTime] = snapshot.LiveStartTime ?? "",
            [SignalMetadata.LiveDuration] = snapshot.LiveDuration ?? "",
            [SignalMetadata.LiveIdentity] = snapshot.LiveIdentity ?? "",
            [SignalMetadata.LiveChannelName] = snapshot.LiveChannelName ?? "",
            [SignalMetadata.CommentCount] = commentCount.ToString(CultureInfo.InvariantCulture),
            [SignalMetadata.VisibleCommentCount] = snapshot.Comments.Count.ToString(CultureInfo.InvariantCulture),
            [SignalMetadata.FreshCommentCount] = freshCount.ToString(CultureInfo.InvariantCulture),
            [SignalMetadata.CommentEventsJson] = JsonSerializer.Serialize(snapshot.Comments.Select(comment => new CommentEventMetadata(comment.DisplayText, comment.TimestampMs)), JsonOptions),
            [SignalMetadata.MetricTotalViewers] = snapshot.TotalViewerCount.ToString(CultureInfo.InvariantCulture),
            [SignalMetadata.MetricHeat] = snapshot.HeatCount.ToString(CultureInfo.InvariantCulture),
            [SignalMetadata.MetricGiftWecoin] = giftWecoin.ToString(CultureInfo.InvariantCulture),
            [SignalMetadata.CommercePanelText] = snapshot.CommercePanelText ?? "",
            [SignalMetadata.CommerceVisibleRankJson] = RankJson(snapshot.Gifts),
            [SignalMetadata.CommerceRecentGiftsJson] = RankJson(snapshot.RecentGifts),
            [SignalMetadata.CommerceSessionGiftsJson] = RankJson(snapshot.SessionGifts),
            [SignalMetadata.CommerceOnlineAudienceJson] = RankJson(snapshot.OnlineAudience),
            [SignalMetadata.MicrophoneAvailable] = AudioDevices.IsMicrophoneAvailable.ToString()
        };
        if (snapshot.EstimatedRevenueYuan > 0)
        {
            map[SignalMetadata.MetricEstimatedRevenueYuan] = snapshot.EstimatedRevenueYuan.ToString(CultureInfo.InvariantCulture);
            map[SignalMetadata.MetricEstimatedRevenueBasis] = "page_estimate";
        }

        return map;
    }

    private static string RankJson(IEnumerable<LiveGiftSnapshot> items) =>
        JsonSerializer.Serialize(items.Select(item =>
        {
            var band = CommercialSignalClassifier.ClassifyAudience(item.UserName, item.Level);
            return new AiCommercialRankInput(
                item.UserName, item.Level, item.Value, item.Rank, item.Source, item.GiftName, item.Quantity, item.UnitPrice,
                item.TimestampMs, band.LevelNumber, band.ConsumptionTier, band.SpendRangeYuan, band.SpendPowerScore);
        }), JsonOptions);

    private static long FirstSeen(Dictionary<string, long> seen, string key, long nowMs, ref int fresh)
    {
        if (seen.TryGetValue(key, out var firstSeenMs))
        {
            return firstSeenMs;
        }

        fresh++;
        seen[key] = nowMs;
        return nowMs;
    }

    private void Publish(SignalFrame frame)
    {
        currentFrame = frame;
        Raise(SignalFramePublished, frame);
    }

    private void Raise<T>(Action<T>? handler, T value)
    {
        var context = uiContext;
        if (handler is null)
        {
            return;
        }

        if (context is null || SynchronizationContext.Current == context)
        {
            handler(value);
        }
        else
        {
            context.Post(_ => handler(value), null);
        }
    }

    private static string Truncate(string value, int maxLength) => value.Length <= maxLength ? value : value.Substring(0, maxLength);

    private static async Task<(string Title, string Text)> ReadLivePageAsync(CancellationToken cancellationToken)
    {
        var target = await DevToolsConnection.FindLivePageAsync(cancellationToken).ConfigureAwait(false);
        using var connection = await DevToolsConnection.ConnectAsync(target, cancellationToken).ConfigureAwait(false);
        var result = await connection.SendAsync(
            "Runtime.evaluate",
            new { expression = "({title: document.title, text: document.body ? document.body.innerText : ''})", returnByValue = true },
            cancellationToken).ConfigureAwait(false);
        var value = result.GetProperty("result").GetProperty("value");
        return (value.GetProperty("title").GetString() ?? target.Title, value.GetProperty("text").GetString() ?? "");
    }

    private static readonly (string Label, Action<LivePageSnapshot, string> Apply)[] PageFields =
    {
        ("直播标题", (page, value) => page.LiveTitle = value),
        ("直播状态", (page, value) => page.LiveStatus = value),
        ("场次ID", (page, value) => page.LiveSessionId = value),
        ("开播时间", (page, value) => page.LiveStartTime = value),
        ("直播时长", (page, value) => page.LiveDuration = value),
        ("直播身份", (page, value) => page.LiveIdentity = value),
        ("视频号", (page, value) => page.LiveChannelName = value),
        ("直播方式", (page, value) => page.LiveMethod = value),
        ("在线人数", (page, value) => page.ViewerCount = (int)ParseCount(value)),
        ("累计观看", (page, value) => page.TotalViewerCount = (int)ParseCount(value)),
        ("点赞", (page, value) => page.LikeCount = (int)ParseCount(value)),
        ("热度", (page, value) => page.HeatCount = (int)ParseCount(value)),
        ("礼物", (page, value) => page.GiftCount = (int)ParseCount(value)),
        ("预估收益", (page, value) => page.EstimatedRevenueYuan = ParseCount(value))
    };

    private static readonly string[] Sections = { "评论", "礼物消息", "礼物榜", "本场礼物", "在线观众", "商品", "数据大屏" };
    private static readonly Regex LabelLine = new(@"^(?<label>[^:：]{1,8})\s*[:：]\s*(?<value>.+)$");
    private static readonly Regex CommentLine = new(@"^(?:Lv(?<level>\d+)\s+)?(?:\[(?<badges>[^\]]+)\]\s+)?(?<user>[^:：]+?)\s*[:：]\s*(?<content>.+)$");
    private static readonly Regex GiftMessageLine = new(@"^(?<user>.+?)\s+(?:(?<level>Lv\d+)\s+)?送出\s+(?<gift>.+?)\s*[×xX*]\s*(?<quantity>\d+)\s+(?<value>\d+)$");
    private static readonly Regex RankLine = new(@"^(?<rank>\d+)\s+(?<user>.+?)\s+(?:(?<level>Lv\d+)\s+)?(?<value>\d+)$");
    private static readonly Regex SessionGiftLine = new(@"^(?<user>.+?)\s+(?:(?<level>Lv\d+)\s+)?(?<gift>\S+?)\s*[×xX*]\s*(?<quantity>\d+)\s+(?<value>\d+)$");
    private static readonly Regex AudienceLine = new(@"^(?<user>.+?)(?:\s+(?<level>Lv\d+))?$");

    /// <summary>
    /// Reads the console text: "label：value" lines for the room figures, then the lines under the
    /// section headings (comments "Lv12 [badge] name：text", gift messages "name Lv38 送出 gift×3
    /// 300", the rank "1 name Lv38 3900", session gifts "name Lv38 gift×5 500", online audience
    /// "name Lv38", the goods panel).
    /// </summary>
    internal static LivePageSnapshot ParsePageText(string title, string text)
    {
        var page = new LivePageSnapshot { Title = title, Text = text };
        var commerce = new List<string>();
        string? section = null;
        foreach (var line in text.Split('\n').Select(item => item.Trim()).Where(item => item.Length > 0))
        {
            if (Sections.Contains(line))
            {
                section = line;
                continue;
            }

            Match match;
            switch (section)
            {
                case null when (match = LabelLine.Match(line)).Success:
                    PageFields.FirstOrDefault(field => field.Label == match.Groups["label"].Value.Trim()).Apply?.Invoke(page, match.Groups["value"].Value.Trim());
                    break;
                case "评论" when (match = CommentLine.Match(line)).Success:
                    var comment = new LiveCommentSnapshot("", match.Groups["user"].Value, NullIfEmpty(match.Groups["level"].Value), NullIfEmpty(match.Groups["badges"].Value), match.Groups["content"].Value);
                    var occurrence = page.Comments.Count(other => other.DisplayText == comment.DisplayText);
                    page.Comments.Add(comment with { Key = ShortHash(comment.DisplayText + "#" + occurrence) });
                    break;
                case "礼物消息" when (match = GiftMessageLine.Match(line)).Success:
                    page.RecentGifts.Add(Gift(match, "comment_gift"));
                    break;
                case "礼物榜" when (match = RankLine.Match(line)).Success:
                    page.Gifts.Add(Gift(match, "visible_rank"));
                    break;
                case "本场礼物" when (match = SessionGiftLine.Match(line)).Success:
                    page.SessionGifts.Add(Gift(match, "session_gift"));
                    break;
                case "在线观众" when (match = AudienceLine.Match(line)).Success:
                    page.OnlineAudience.Add(Gift(match, "online_audience"));
                    break;
                case "商品":
                    commerce.Add(line);
                    break;
            }
        }

        page.CommercePanelText = string.Join("\n", commerce);
        page.LivePageReady = page.LiveSessionId.Length > 0 || page.LiveStatus != "unknown";
        return page;
    }

    private static LiveGiftSnapshot Gift(Match match, string source)
    {
        int? Number(string group) => match.Groups[group].Success ? int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture) : null;
        var value = Number("value") ?? 0;
        var quantity = Number("quantity");
        return new LiveGiftSnapshot(
            match.Groups["user"].Value.Trim(), match.Groups["level"].Value, value, Number("rank"), source,
            NullIfEmpty(match.Groups["gift"].Value), quantity, quantity > 0 ? value / quantity : null);
    }

    /// <summary>"1.2万" is 12000; separators and units after the number are ignored.</summary>
    private static double ParseCount(string value)
    {
        var match = Regex.Match(value.Replace(",", ""), @"(\d+(?:\.\d+)?)\s*(万)?");
        return match.Success
            ? double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * (match.Groups[2].Success ? 10000 : 1)
            : 0;
    }

    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;

    private static string ShortHash(string value)
    {
        using var sha = SHA1.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value)), 0, 8).Replace("-", "").ToLowerInvariant();
    }
}

/// <summary>
/// One DevTools protocol connection to a Chrome page: commands with ids, replies matched by id,
/// events handed to EventReceived on the receive loop's thread.
/// </summary>
internal sealed class DevToolsConnection : IDisposable
{
    public const string DebuggerEndpoint = "http://127.0.0.1:9222";
    private static readonly string[] LivePageMarkers = { "channels.weixin.qq.com", "直播", "live" };
    private readonly ClientWebSocket socket = new();
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly CancellationTokenSource closing = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    private int nextId;

    public event Action<string, JsonElement>? EventReceived;

    /// <summary>The first page whose title or address marks it as the live console, else the first page.</summary>
    public static async Task<CdpTarget> FindLivePageAsync(CancellationToken cancellationToken)
    {
        using var http = AnalysisHttpClientFactory.CreateLoopback(TimeSpan.FromSeconds(5));
        using var response = await http.GetAsync(DebuggerEndpoint + "/json/list", cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var targets = JsonSerializer.Deserialize<List<CdpTarget>>(
            await response.Content.ReadAsStringAsync().ConfigureAwait(false),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        var pages = targets.Where(target => target.Type == "page" && target.WebSocketDebuggerUrl.Length > 0).ToList();
        return pages.FirstOrDefault(target => LivePageMarkers.Any(marker =>
                   target.Title.Contains(marker, StringComparison.OrdinalIgnoreCase) || target.Url.Contains(marker, StringComparison.OrdinalIgnoreCase)))
               ?? pages.FirstOrDefault()
               ?? throw new InvalidOperationException("Chrome 调试端口 9222 上没有打开的页面");
    }

    public static async Task<DevToolsConnection> ConnectAsync(CdpTarget target, CancellationToken cancellationToken)
    {
        var connection = new DevToolsConnection();
        try
        {
            await connection.socket.ConnectAsync(new Uri(target.WebSocketDebuggerUrl), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            connection.Dispose();
            throw;
        }

        _ = Task.Run(connection.ReceiveLoopAsync);
        return connection;
    }

    public async Task<JsonElement> SendAsync(string method, object? parameters, CancellationToken cancellationToken)
    {
        var id = Interlocked.Increment(ref nextId);
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = reply;
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new object() });
        await sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            sendLock.Release();
        }

        using (cancellationToken.Register(() => reply.TrySetCanceled()))
        {
            return await reply.Task.ConfigureAwait(false);
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        Exception failure = new WebSocketException("DevTools connection closed");
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), closing.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    Dispatch(message.ToArray());
                    message.SetLength(0);
                }
            }
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            foreach (var reply in pending.Values)
            {
                reply.TrySetException(failure);
            }
        }
    }

    private void Dispatch(byte[] payload)
    {
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        if (root.TryGetProperty("id", out var id) && pending.TryRemove(id.GetInt32(), out var reply))
        {
            if (root.TryGetProperty("error", out var error))
            {
                reply.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
            }
            else
            {
                reply.TrySetResult(root.TryGetProperty("result", out var result) ? result.Clone() : default);
            }
        }
        else if (root.TryGetProperty("method", out var method))
        {
            EventReceived?.Invoke(method.GetString() ?? "", root.TryGetProperty("params", out var parameters) ? parameters.Clone() : default);
        }
    }

    public void Dispose()
    {
        closing.Cancel();
        socket.Dispose();
    }
}
