/*
 * Runs the relay in-process through Program.RunAsync, using the nested Relay helper with a fresh
 * loopback port for each test, then checks its HTTP API. The tests cover per-room advice sequences
 * and staleness, key and body validation, the 40-comment cap, big board reports matched by request
 * id, state kept across a restart, and anchor session files on disk. xUnit builds a new instance
 * for each test, so each test gets its own root folder, which Dispose deletes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace LiveCoachRelay.Tests;

// One class, so its tests run one at a time (the restart test changes the current directory).
public sealed class RelayTests : IDisposable
{
    /// <summary>
    /// Every Relay started by a test puts its state.json and anchors folder under this folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("relay-tests-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task AdviceSequenceGrowsPerRoomAndGoesStaleWhenMissing()
    {
        await using var relay = new Relay(root);
        // The path names the room; the "room" field in the body is ignored, and the advice text is
        // trimmed.
        await relay.Send("POST", "api/rooms/r1/advice", """{"room":"ignored","advice":" first "}""");
        var (_, second) = await relay.Send("POST", "api/rooms/r1/advice", """{"advice":"x","teleprompter_line":" say hi "}""");
        var (_, other) = await relay.Send("POST", "api/rooms/r2/advice", """{"advice":"y"}""");
        // Sequence numbers count per room: the second post to r1 is 2, while the first post to r2
        // starts at 1.
        Assert.Equal(2, (int)second["snapshot"]!["sequence"]!);
        Assert.Equal(1, (int)other["snapshot"]!["sequence"]!);

        var (status, advice) = await relay.Send("GET", "api/rooms/r1/advice");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("r1", (string)advice["snapshot"]!["room"]!);
        // The second post carried " say hi " as teleprompter_line next to advice "x", and the
        // stored advice reads back as "say hi", trimmed.
        Assert.Equal("say hi", (string)advice["snapshot"]!["advice"]!);
        Assert.False((bool)advice["stale"]!);
        // A room never posted to answers 200 with a null snapshot and stale set to true, not an
        // error.
        var (_, missing) = await relay.Send("GET", "api/rooms/r3/advice");
        Assert.Null(missing["snapshot"]);
        Assert.True((bool)missing["stale"]!);

        var (_, rooms) = await relay.Send("GET", "api/rooms");
        // r2, the room posted to last, is listed before r1.
        Assert.Equal(["r2", "r1"], rooms["rooms"]!.AsArray().Select(room => (string)room!["room"]!));
    }

    [Fact]
    public async Task KeyMissingIs401AndMalformedBodyIs400WhileServingGoesOn()
    {
        await using var relay = new Relay(root, "--key=secret");
        // Without the key header the relay answers 401, even for a read.
        Assert.Equal(HttpStatusCode.Unauthorized, (await relay.Send("GET", "api/rooms")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await relay.Send("POST", "api/rooms/r1/advice", "{not json", "secret")).Status);
        // An empty JSON object is rejected as a big board request, since it carries no request_id.
        Assert.Equal(HttpStatusCode.BadRequest, (await relay.Send("POST", "api/rooms/r1/bigboard/request", "{}", "secret")).Status);
        // After the 400 answers, a keyed request still succeeds, so bad input does not stop the
        // server.
        Assert.Equal(HttpStatusCode.OK, (await relay.Send("GET", "api/rooms", key: "secret")).Status);
    }

    [Fact]
    public async Task SignalsKeepTheLast40Comments()
    {
        await using var relay = new Relay(root);
        // Builds 45 comments, c0 through c44, to overflow the cap.
        var comments = string.Join(",", Enumerable.Range(0, 45).Select(i => $$"""{"user_name":"u{{i}}","content":"c{{i}}"}"""));
        await relay.Send("POST", "api/rooms/r1/signals", $$"""{"anchor_id":" a1 ","viewers":12,"comments":[{{comments}}],"gifts":[{"gift_name":"rose","count":2,"value":0.2}]}""");
        var (_, signals) = await relay.Send("GET", "api/rooms/r1/signals");
        var snapshot = signals["snapshot"]!;
        Assert.Equal("a1", (string)snapshot["anchor_id"]!);
        Assert.Equal(12, (int)snapshot["viewers"]!);
        Assert.Equal(40, snapshot["comments"]!.AsArray().Count);
        // The 40 kept are the latest ones in order, c5 through c44, so index 39 holds c44;
        // anchor_id is also trimmed.
        Assert.Equal("c44", (string)snapshot["comments"]![39]!["content"]!);
        Assert.Equal("rose", (string)snapshot["gifts"]![0]!["gift_name"]!);
        Assert.False((bool)signals["stale"]!);
    }

    [Fact]
    public async Task BigBoardReportIsShownOnlyForItsRequestId()
    {
        await using var relay = new Relay(root);
        // The padded request id " b1 " is stored trimmed, which is why the later lookups use "b1".
        await relay.Send("POST", "api/rooms/r1/bigboard/request", """{"request_id":" b1 ","requested_at_ms":5}""");
        var (_, request) = await relay.Send("GET", "api/rooms/r1/bigboard/request");
        Assert.Equal("b1", (string)request["request"]!["request_id"]!);
        await relay.Send("POST", "api/rooms/r1/bigboard/report", """{"request_id":"b1","status":"ok","report":{"headline":"up"}}""");

        Assert.Equal("up", (string)(await relay.Send("GET", "api/rooms/r1/bigboard/report?request_id=b1")).Body["report"]!["report"]!["headline"]!);
        // Asking with a different id gives no report.
        Assert.Null((await relay.Send("GET", "api/rooms/r1/bigboard/report?request_id=b2")).Body["report"]);
        // Without a request_id query the stored report is returned.
        Assert.NotNull((await relay.Send("GET", "api/rooms/r1/bigboard/report")).Body["report"]);
    }

    [Fact]
    public async Task AdviceAndSignalsSurviveARestartFromABareStateFileName()
    {
        var directory = Environment.CurrentDirectory;
        // With the working folder set to root, the bare state file name resolves inside the test's
        // folder; the finally block restores the previous folder.
        Environment.CurrentDirectory = root;
        try
        {
            await using (var relay = new Relay(root, "--state=relay-state.json"))
            {
                await relay.Send("POST", "api/rooms/r1/advice", """{"advice":"kept"}""");
                await relay.Send("POST", "api/rooms/r1/signals", """{"viewers":7}""");
            }
            // The first relay is disposed, and so fully stopped, before this one starts on the
            // same state.
            await using var restarted = new Relay(root, "--state=relay-state.json");
            Assert.Equal("kept", (string)(await restarted.Send("GET", "api/rooms/r1/advice")).Body["snapshot"]!["advice"]!);
            Assert.Equal(7, (int)(await restarted.Send("GET", "api/rooms/r1/signals")).Body["snapshot"]!["viewers"]!);
            // The next post gets sequence 2, so the per-room counter is restored from state along
            // with the snapshots.
            Assert.Equal(2, (int)(await restarted.Send("POST", "api/rooms/r1/advice", """{"advice":"next"}""")).Body["snapshot"]!["sequence"]!);
        }
        finally
        {
            Environment.CurrentDirectory = directory;
        }
    }

    [Fact]
    public async Task AnchorSessionUploadWritesItsPartsUnderAnchorRoot()
    {
        await using var relay = new Relay(root);
        var (status, _) = await relay.Send("POST", "api/anchor-sessions",
            """{"anchor_id":"a1","session_id":"s1","profile":{"name":"Mia"},"videos":[{"original_name":"v.mp4","size_bytes":3}]}""");
        Assert.Equal(HttpStatusCode.OK, status);
        var session = Path.Combine(root, "anchors", "a1", "s1");
        Assert.Equal("Mia", (string)JsonNode.Parse(File.ReadAllText(Path.Combine(session, "profile.json")))!["name"]!);
        Assert.Equal("v.mp4", (string)JsonNode.Parse(File.ReadAllText(Path.Combine(session, "videos.json")))![0]!["original_name"]!);
        // The upload carries no style card, so no style_card.json is written.
        Assert.False(File.Exists(Path.Combine(session, "style_card.json")));
    }

    /// <summary>The relay's own RunAsync on a free loopback port, state and anchors under the test's folder.</summary>
    private sealed class Relay : IAsyncDisposable
    {
        private readonly CancellationTokenSource stop = new();
        private readonly Task running;
        private readonly HttpClient http;

        public Relay(string root, params string[] args)
        {
            // Binding to port 0 picks a free loopback port, which is released at once so RunAsync
            // can listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The test's own arguments go between the prefix and the fixed state and anchors
            // paths.
            running = Program.RunAsync([$"--prefix=http://127.0.0.1:{port}/", .. args, $"--state={root}/state.json", $"--anchors-root={root}/anchors"], stop.Token);
            http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        }

        public async Task<(HttpStatusCode Status, JsonNode Body)> Send(string method, string path, string? body = null, string? key = null)
        {
            using var request = new HttpRequestMessage(new HttpMethod(method), path);
            // A body, when given, is sent as UTF-8 JSON; the key header is added only when a key
            // is passed.
            if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (key is not null) request.Headers.Add("X-LiveCoach-Relay-Key", key);
            using var response = await http.SendAsync(request);
            // Every response, including 400 and 401, is parsed as JSON, so a non-JSON body would
            // throw here.
            return (response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync())!);
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling stops RunAsync, and awaiting it makes sure the relay has finished before
            // the port or state file is used again.
            stop.Cancel();
            await running;
            http.Dispose();
        }
    }
}
