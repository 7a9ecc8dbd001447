/*
 * Covers capture from window picking through to stored timeline windows. A Python child process
 * opens real X windows, which the WindowSelector must find and the CaptureEngine must photograph
 * into CaptureStorage. A theory draws synthetic frames to check VisionReplayEngine's layout flags.
 * The last test pushes hand-made records through CaptureStorage into ObservationWindowBuilder and
 * reads the 30-second windows it writes. Dispose kills any window process a test left running.
 */
using System.Diagnostics;
using System.Text.Json;

namespace LiveCoachAI.Windows.Tests;

/// <summary>Window picking and screen capture on the Xvfb display (stubs/user32), storage and grouping.</summary>
public sealed class CaptureTests : TempFolderTests
{
    // Opens white X windows from another process: the first is mapped, the rest stay unmapped.
    private const string WindowScript =
        "import ctypes as c,sys,time\n" +
        "x=c.CDLL('libX11.so.6');x.XOpenDisplay.restype=c.c_void_p;d=c.c_void_p(x.XOpenDisplay(None))\n" +
        "x.XDefaultRootWindow.restype=c.c_ulong;x.XCreateSimpleWindow.restype=c.c_ulong\n" +
        "x.XCreateSimpleWindow.argtypes=[c.c_void_p,c.c_ulong,c.c_int,c.c_int,c.c_uint,c.c_uint,c.c_uint,c.c_ulong,c.c_ulong]\n" +
        "x.XStoreName.argtypes=[c.c_void_p,c.c_ulong,c.c_char_p];x.XMapWindow.argtypes=[c.c_void_p,c.c_ulong]\n" +
        "for i,t in enumerate(sys.argv[1:]):\n" +
        " w=x.XCreateSimpleWindow(d,x.XDefaultRootWindow(d),40+i*300,60,240,160,0,0,0xffffff);x.XStoreName(d,w,t.encode())\n" +
        " i==0 and x.XMapWindow(d,w)\n" +
        "x.XFlush(d);time.sleep(120)\n";

    /// <summary>
    /// A random eight-character tag makes window titles unique, so windows from other runs never
    /// match.
    /// </summary>
    private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// Kept so Dispose can kill the script, which otherwise sleeps for 120 s.
    /// </summary>
    private Process? windows;

    public override void Dispose()
    {
        if (windows is { HasExited: false }) windows.Kill();
        base.Dispose();
    }

    [Fact]
    public void PickerListsAnotherProcessWindowAndSkipsUnmappedOnes()
    {
        using var selector = new WindowSelector();
        var shown = OpenWindows(selector);
        // The script places window i at x = 40 + i·300, so the first, mapped window sits at (40,
        // 60) and is 240×160.
        Assert.Equal(new Rectangle(40, 60, 240, 160), shown.Bounds);
        Assert.DoesNotContain(selector.EnumerateVisibleWindows(), window => window.Title == "hidden-" + tag);
    }

    [Fact]
    public async Task SelectedWindowGivesHeartbeatsAndCaptureNowStoresItsArea()
    {
        using var selector = new WindowSelector();
        var context = selector.SelectWindow(OpenWindows(selector));
        using var engine = new CaptureEngine();
        var storage = new CaptureStorage(Path.Combine(root, "captures"));
        var heartbeats = new List<HeartbeatFrame>();
        engine.OnHeartbeat += heartbeats.Add;
        engine.OnTimelineFrame += storage.Enqueue;
        engine.Start(context);
        // Waits up to 5 s for the first heartbeat from the white window.
        Assert.True(SpinWait.SpinUntil(() => heartbeats.Count > 0, 5000));
        var frame = await engine.CaptureNowAsync("manual", CancellationToken.None);
        engine.Stop();
        // The timeline is read only after storage is disposed; the test relies on queued records
        // having reached the file by then.
        storage.Dispose();

        Assert.True(heartbeats[0].Brightness > 0.95 && heartbeats[0].Hwnd == context.Hwnd);
        var lines = File.ReadAllLines(storage.TimelinePath).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        Assert.Contains(lines, line => line.GetProperty("type").GetString() == "heartbeat");
        var manual = Assert.Single(lines, line => line.TryGetProperty("triggerReason", out var reason) && reason.GetString() == "manual");
        var jpeg = File.ReadAllBytes(Path.Combine(storage.RootDirectory, manual.GetProperty("imagePath").GetString()!));
        // The JPEG stored on disk must match byte for byte the frame CaptureNowAsync returned.
        Assert.Equal(frame!.ImageBytes, jpeg);
        using var image = new Bitmap(new MemoryStream(jpeg));
        Assert.Equal(context.Bounds.Size, image.Size);
        // (120, 80) is the centre of the 240×160 window, which is white.
        Assert.True(image.GetPixel(120, 80).GetBrightness() > 0.95);
    }

    [Theory]
    [InlineData("black", false, false, false)]
    [InlineData("split", true, false, false)]
    [InlineData("four", true, true, false)]
    [InlineData("pk", true, false, true)]
    public void FramePixelsTellSplitScreensFourPanelsAndPk(string kind, bool split, bool four, bool pk)
    {
        using var bitmap = new Bitmap(320, 180);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Black);
            // Every kind except "black" gets a light right half, the split that the three other
            // rows expect.
            if (kind != "black") graphics.FillRectangle(Brushes.LightGray, 160, 0, 160, 180);
            if (kind == "four") graphics.FillRectangle(Brushes.LightGray, 0, 90, 160, 90);
            // "four" adds a light bottom-left and a dark bottom-right, giving a two-by-two
            // checkerboard.
            if (kind == "four") graphics.FillRectangle(Brushes.Black, 160, 90, 160, 90);
            if (kind == "pk") graphics.FillRectangle(Brushes.Red, 64, 4, 96, 14);
            // "pk" adds a red bar and a blue bar along the top that meet at the centre line x =
            // 160.
            if (kind == "pk") graphics.FillRectangle(Brushes.Blue, 160, 4, 96, 14);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);

        var inspection = VisionReplayEngine.InspectRealtimeFrame(stream.ToArray());
        Assert.Equal((split, four, pk), (inspection.IsSplitScreen, inspection.IsFourPanel, inspection.HasPkUi));
    }

    [Fact]
    public void TimelineRecordsBecomeThirtySecondWindowsWithAudioPairs()
    {
        // Starts two minutes (four 30-second windows) before the current window, so both windows
        // the records fall into lie in the past.
        var start = ObservationWindowBuilder.WindowStartOf(TimeSyncEngine.GetTimestampMs()) - 120_000;
        var storage = new CaptureStorage(Path.Combine(root, "captures"));
        var builder = new ObservationWindowBuilder(storage.RootDirectory, storage.TimelinePath);
        storage.RecordWritten += builder.Record;
        var paired = new AudioSegmentRecord { Source = "speaker_loopback", StartTimestampMs = start + 2000, EndTimestampMs = start + 4000, WavPath = "a.wav" };
        // Same source and end, but it starts at 9 s, and no transcript refers to it, so it counts
        // as an orphan.
        var orphan = paired with { StartTimestampMs = start + 9000, WavPath = "b.wav" };
        storage.Enqueue(CaptureStreamItem.FromArchiveCapture(new CaptureFrame(start + 1000, 0, "video", IntPtr.Zero, "archive", new byte[] { 1, 2 }, Array.Empty<byte>(), 1, "ok")));
        storage.Enqueue(CaptureStreamItem.FromAudioSegment(paired));
        storage.Enqueue(CaptureStreamItem.FromAudioSegment(orphan));
        storage.Enqueue(CaptureStreamItem.FromAudioTranscript(new AudioTranscriptRecord { Source = paired.Source, SegmentId = paired.SegmentId, SegmentStartTimestampMs = paired.StartTimestampMs, TranscriptText = "hello", TranscriptStatus = "Success" }));
        // At 45 s this signal frame falls in the second window, which holds nothing else.
        storage.Enqueue(CaptureStreamItem.FromSignalFrame(new SignalFrame(3, Array.Empty<string>(), 0, 0, "直播中", new Dictionary<string, string>(), start + 45_000, 0, "metrics", "cdp")));
        // Storage is disposed before the builder, so every record it writes reaches RecordWritten
        // first.
        storage.Dispose();
        builder.Dispose();

        var windows = File.ReadAllLines(builder.OutputPath).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        Assert.Equal(new[] { start, start + 30_000 }, windows.Select(window => window.GetProperty("windowStartMs").GetInt64()));
        var first = windows[0];
        Assert.True(first.GetProperty("isAnalysisReady").GetBoolean());
        // The first window holds the screenshot at 1 s, the paired segment with its transcript,
        // and the orphan segment.
        Assert.Equal((1, 1, 1, 0), (first.GetProperty("screenshotCount").GetInt32(), first.GetProperty("matchedAudioPairCount").GetInt32(),
            first.GetProperty("orphanAudioSegmentCount").GetInt32(), first.GetProperty("orphanAudioTranscriptCount").GetInt32()));
        Assert.Equal("hello", first.GetProperty("audioSegments")[0].GetProperty("transcriptText").GetString());
        // The second window, holding only the signal frame, is not ready for analysis.
        Assert.False(windows[1].GetProperty("isAnalysisReady").GetBoolean());
    }

    private WindowInfo OpenWindows(WindowSelector selector)
    {
        var script = Path.Combine(root, "windows.py");
        File.WriteAllText(script, WindowScript);
        windows = Process.Start(new ProcessStartInfo("python3", $"{script} shown-{tag} hidden-{tag}") { UseShellExecute = false });
        WindowInfo? shown = null;
        // The assignment inside the lambda keeps the matching window; polling lasts up to 10 s
        // while the child process starts.
        Assert.True(SpinWait.SpinUntil(() => (shown = selector.EnumerateVisibleWindows().FirstOrDefault(window => window.Title == "shown-" + tag)) is not null, 10_000));
        return shown!;
    }
}
