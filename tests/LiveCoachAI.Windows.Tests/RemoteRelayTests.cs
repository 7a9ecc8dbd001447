/*
 * Starts the relay as a separate dotnet process on a loopback port chosen at run time and points
 * the app's relay clients at it through two environment variables. It then checks round trips
 * through the relay's HTTP API. xUnit builds a new instance for each test, so each test gets its
 * own relay process and state folder, and both are removed in Dispose. Tests write through
 * RemoteAdvicePublisher or RemoteBigBoardCoordinator and read back with a plain HttpClient that
 * sends the same key, using PollAsync until the expected field appears.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LiveCoachAI.Windows;

namespace LiveCoachAI.Windows.Tests;

/// <summary>The relay clients against the real relay (003's build) on a free loopback port.</summary>
public sealed class RemoteRelayTests : IDisposable
{
    private readonly Process relay;
    private readonly HttpClient http = new();
    private readonly string baseUrl;
    /// <summary>
    /// Unique temporary folder for this instance, holding the relay's state.json and anchors
    /// folder; it is deleted recursively in Dispose once the relay has exited.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "relay-" + Guid.NewGuid().ToString("N"));

    public RemoteRelayTests()
    {
        // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped right
        // away so the relay can bind that same port through --prefix.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        baseUrl = $"http://127.0.0.1:{port}/";
        // Resolved from the test output folder, five levels up, to the relay's Debug build, so
        // that build must exist before these tests run.
        var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../003_LiveCoachRelay/bin/Debug/net10.0/LiveCoachRelay.dll"));
        relay = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --prefix={baseUrl} --key=k1 --state={root}/state.json --anchors-root={root}/anchors")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // Blocks until the relay prints its first line of redirected output; the tests treat that
        // line as the sign the relay is up before any request is sent.
        relay.StandardOutput.ReadLine();
        // Process-wide settings, set here so they are in place before a test calls CreateDefault;
        // the key matches the --key=k1 the relay was started with.
        Environment.SetEnvironmentVariable("LIVECOACH_RELAY_PUBLIC_URL", baseUrl);
        Environment.SetEnvironmentVariable("LIVECOACH_RELAY_KEY", "k1");
        http.DefaultRequestHeaders.Add("X-LiveCoach-Relay-Key", "k1");
    }

    [Fact]
    public async Task PublishedReminderIsReadBackWithItsDirections()
    {
        using var publisher = RemoteAdvicePublisher.CreateDefault();
        var direction = new ReminderDirectionPayload("one_to_one", "她还在回应", "先肯定她", "你说得很具体。", 1);
        publisher.Publish("先回应她", "", Frame("小鹿"), "DevTools", 1000, "诊断", "原因", "动作", "先回应她的问题", "", "high_value_question",
            "r1", "e1", "viewer-a", 78, 60000, "combined", 2, true, new[] { direction });

        // Polls until the room's advice answer carries a snapshot.
        var snapshot = await PollAsync("api/rooms/%E5%B0%8F%E9%B9%BF/advice", answer => answer.TryGetProperty("snapshot", out _));

        var advice = snapshot.GetProperty("snapshot");
        Assert.Equal("先回应她的问题", advice.GetProperty("advice").GetString());
        Assert.Equal("focus", advice.GetProperty("visual").GetProperty("visual_mode").GetString());
        Assert.Equal("先肯定她", advice.GetProperty("directions")[0].GetProperty("action_text").GetString());
    }

    [Fact]
    public async Task BigBoardRequestIsPickedUpAndItsReportMatchedById()
    {
        using var publisher = RemoteAdvicePublisher.CreateDefault();
        publisher.Publish("", "", Frame("board-room"), "DevTools", 1000, "", "", "", "稳住节奏", "", "", "r2", "", "", 0, 60000, "main", 1, false, null);
        using var coordinator = RemoteBigBoardCoordinator.CreateDefault();
        await http.PostAsync(baseUrl + "api/rooms/board-room/bigboard/request", new StringContent("""{"request_id":"req-7","requested_at_ms":5}"""));

        var request = await coordinator.GetLatestRequestAsync(default);
        Assert.Equal("req-7", request?.RequestId);
        // Failed produces a report that the relay returns with status error; the 42 passed here
        // comes back as data_cutoff_ms.
        await coordinator.PublishReportAsync(request!.RequestId!, BigBoardAnalysisResult.Failed("insufficient_fresh_live_data", 3, "m"), 42, default);

        var report = await PollAsync("api/rooms/board-room/bigboard/report?request_id=req-7", answer => answer.TryGetProperty("report", out _));
        Assert.Equal("error", report.GetProperty("report").GetProperty("status").GetString());
        Assert.Equal(42, report.GetProperty("report").GetProperty("data_cutoff_ms").GetInt64());
        // The predicate always holds, so this reads only once; the report stored for req-7 must
        // not appear under req-8.
        var other = await PollAsync("api/rooms/board-room/bigboard/report?request_id=req-8", _ => true);
        Assert.False(other.TryGetProperty("report", out _));
    }

    private static SignalFrame Frame(string anchor)
        => new(12, new[] { "Mia: 你好" }, 3, 1, "直播中", new Dictionary<string, string> { [SignalMetadata.WeChatAnchorNickname] = anchor, [SignalMetadata.MetricHeat] = "88" },
            1000, 0, "DevTools", "DevTools");

    private async Task<JsonElement> PollAsync(string path, Func<JsonElement, bool> done)
    {
        // Tries at most 51 times (attempt 0 through 50), 100 ms apart, about five seconds in all;
        // after the last try it returns the answer even if done is false, so the caller's
        // assertions report the failure.
        for (var attempt = 0; ; attempt++)
        {
            var answer = JsonDocument.Parse(await http.GetStringAsync(baseUrl + path)).RootElement;
            if (done(answer) || attempt == 50)
            {
                return answer;
            }

            await Task.Delay(100);
        }
    }

    public void Dispose()
    {
        // Waiting for exit after the kill lets the relay release its files before root is deleted.
        relay.Kill();
        relay.WaitForExit();
        http.Dispose();
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }
}
