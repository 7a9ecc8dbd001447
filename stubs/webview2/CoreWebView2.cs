// Stand-in for Microsoft.Web.WebView2.Core (package Microsoft.Web.WebView2), for machines without
// Edge's WebView2 runtime: a headless Debian chromium, started per view, driven through the
// DevTools protocol. Only the members 002 calls are here.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Drawing;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

    internal string UserDataFolder { get; }

    /// <summary>
    /// Chromium comes from PATH; its profile lives in the user data folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string userDataFolder)
        => Task.FromResult(new CoreWebView2Environment(userDataFolder));
}

public sealed class CoreWebView2Settings
{
    // Headless chromium shows no context menu and no zoom control, so both already hold as false.
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;

    public string WebMessageAsJson { get; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs()
    {
    }
}

public sealed class CoreWebView2
{
    private const string BindingName = "__coreWebView2PostMessage";
    private static readonly JsonSerializerOptions ScriptResultOptions = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly DevToolsConnection devTools;
    private readonly SynchronizationContext? uiContext;

    internal CoreWebView2(DevToolsConnection devTools, SynchronizationContext? uiContext)
    {
        this.devTools = devTools;
        this.uiContext = uiContext;
        devTools.EventReceived += OnDevToolsEvent;
    }

    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    internal event Action<byte[]>? FrameReceived;

    internal async Task InitializeAsync(int width, int height, Color background)
    {
        await devTools.SendAsync("Page.enable");
        await devTools.SendAsync("Runtime.enable");
        await devTools.SendAsync("Runtime.addBinding", new { name = BindingName });
        // WebView2 gives every page window.chrome.webview.postMessage; the message reaches the host
        // as JSON, which is what WebMessageAsJson returns.
        await devTools.SendAsync("Page.addScriptToEvaluateOnNewDocument", new
        {
            source = "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){" + BindingName + "(JSON.stringify(m));}};"
        });
        await SetBackgroundAsync(background);
        await ResizeAsync(width, height);
        await devTools.SendAsync("Page.startScreencast", new { format = "png", everyNthFrame = 1 });
    }

    internal void NavigateToString(string htmlContent)
        => _ = devTools.SendAsync("Page.navigate", new { url = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)) });

    /// <summary>
    /// As WebView2 does: the script's value as JSON.stringify writes it (text unescaped), "null"
    /// for undefined or a thrown error.
    /// </summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var response = await devTools.SendAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true, awaitPromise = true });
        return response.TryGetProperty("exceptionDetails", out _) || !response.GetProperty("result").TryGetProperty("value", out var value)
            ? "null"
            : JsonSerializer.Serialize(value, ScriptResultOptions);
    }

    internal Task ResizeAsync(int width, int height)
        => devTools.SendAsync("Emulation.setDeviceMetricsOverride", new { width = Math.Max(1, width), height = Math.Max(1, height), deviceScaleFactor = 1, mobile = false });

    internal Task SetBackgroundAsync(Color color)
        => devTools.SendAsync("Emulation.setDefaultBackgroundColorOverride", new { color = new { r = color.R, g = color.G, b = color.B, a = 1 } });

    internal void DispatchMouse(string type, int x, int y, string button, int clickCount, int deltaY = 0)
        => _ = devTools.SendAsync("Input.dispatchMouseEvent", new { type, x, y, button, clickCount, deltaX = 0, deltaY });

    internal void InsertText(string text) => _ = devTools.SendAsync("Input.insertText", new { text });

    /// <summary>
    /// Enter also carries its text so forms and text areas act on it; the other keys are editing
    /// and focus keys that chromium runs from the key code.
    /// </summary>
    internal void DispatchKey(int windowsVirtualKeyCode, string key)
    {
        var text = key == "Enter" ? "\r" : "";
        _ = devTools.SendAsync("Input.dispatchKeyEvent", new { type = text.Length > 0 ? "keyDown" : "rawKeyDown", windowsVirtualKeyCode, key, text });
        _ = devTools.SendAsync("Input.dispatchKeyEvent", new { type = "keyUp", windowsVirtualKeyCode, key });
    }

    internal void Close() => devTools.Dispose();

    private void OnDevToolsEvent(string method, JsonElement parameters)
    {
        switch (method)
        {
            case "Runtime.bindingCalled" when parameters.GetProperty("name").GetString() == BindingName:
                var json = parameters.GetProperty("payload").GetString() ?? "null";
                Post(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)));
                break;
            case "Page.loadEventFired":
                Post(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()));
                break;
            case "Page.screencastFrame":
                _ = devTools.SendAsync("Page.screencastFrameAck", new { sessionId = parameters.GetProperty("sessionId").GetInt32() });
                var frame = Convert.FromBase64String(parameters.GetProperty("data").GetString() ?? "");
                Post(() => FrameReceived?.Invoke(frame));
                break;
        }
    }

    /// <summary>
    /// Events reach the host on the thread that created the view, as WebView2 raises them.
    /// </summary>
    private void Post(Action action)
    {
        if (uiContext is null) action();
        else uiContext.Post(_ => action(), null);
    }
}

/// <summary>
/// One headless chromium and the DevTools socket of its page.
/// </summary>
internal sealed class DevToolsConnection : IDisposable
{
    private readonly Process process;
    private readonly ClientWebSocket socket = new();
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    private int nextId;
    private int disposed;

    private DevToolsConnection(Process process)
    {
        this.process = process;
        // A host that ends without disposing its view still takes its chromium with it.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
    }

    public event Action<string, JsonElement>? EventReceived;

    public static async Task<DevToolsConnection> StartAsync(CoreWebView2Environment environment, int width, int height)
    {
        for (var attempt = 0; ; attempt++)
        {
            // A profile folder that another running copy holds makes chromium quit at once; this
            // copy then takes a folder of its own beside it.
            var folder = attempt == 0 ? environment.UserDataFolder : Path.Combine(environment.UserDataFolder, "instance-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(folder);
            var portFile = Path.Combine(folder, "DevToolsActivePort");
            File.Delete(portFile);
            var process = Process.Start(new ProcessStartInfo(
                "chromium",
                "--headless --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync " +
                "--remote-debugging-port=0 " + (Environment.UserName == "root" ? "--no-sandbox " : "") +
                $"--window-size={Math.Max(1, width)},{Math.Max(1, height)} --user-data-dir=\"{folder}\" about:blank")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            })!;
            // As the WebView2 runtime ends with its host, a watcher ends chromium once this
            // process is gone, however it ended (a killed host runs no ProcessExit handler).
            Process.Start(new ProcessStartInfo("/bin/sh",
                $"-c \"while kill -0 {Process.GetCurrentProcess().Id} && kill -0 {process.Id}; do sleep 1; done 2>/dev/null; kill {process.Id} 2>/dev/null\"")
            { UseShellExecute = false });
            // Chromium's log lines are read and dropped so a full pipe never stalls it.
            process.ErrorDataReceived += (_, _) => { };
            process.OutputDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            var lines = Array.Empty<string>();
            for (var waited = 0; lines.Length < 2 && !process.HasExited && waited < 30_000; waited += 100)
            {
                await Task.Delay(100);
                lines = File.Exists(portFile) ? File.ReadAllLines(portFile) : lines;
            }

            if (process.HasExited && attempt == 0) continue;
            if (lines.Length < 2)
            {
                if (!process.HasExited) process.Kill();
                throw new InvalidOperationException("chromium did not open its DevTools port");
            }

            var connection = new DevToolsConnection(process);
            try
            {
                await connection.ConnectAsync(int.Parse(lines[0].Trim()));
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }
    }

    private async Task ConnectAsync(int port)
    {
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
        using var targets = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/json/list"));
        var page = targets.RootElement.EnumerateArray().First(target => target.GetProperty("type").GetString() == "page");
        await socket.ConnectAsync(new Uri(page.GetProperty("webSocketDebuggerUrl").GetString()!), CancellationToken.None);
        _ = Task.Run(ReceiveLoopAsync);
    }

    public async Task<JsonElement> SendAsync(string method, object? parameters = null)
    {
        var id = Interlocked.Increment(ref nextId);
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = waiter;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new { } });
        await sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex)
        {
            pending.TryRemove(id, out _);
            waiter.TrySetException(ex);
        }
        finally
        {
            sendLock.Release();
        }
        return await waiter.Task;
    }

    /// <summary>
    /// Answers complete the matching SendAsync; messages without an id are events.
    /// </summary>
    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                using var document = JsonDocument.Parse(message.ToArray());
                message.SetLength(0);
                var root = document.RootElement;
                if (root.TryGetProperty("id", out var id))
                {
                    if (!pending.TryRemove(id.GetInt32(), out var waiter)) continue;
                    if (root.TryGetProperty("error", out var error)) waiter.TrySetException(new InvalidOperationException(error.GetRawText()));
                    else waiter.TrySetResult(root.GetProperty("result").Clone());
                }
                else if (root.TryGetProperty("method", out var method))
                {
                    EventReceived?.Invoke(method.GetString() ?? "", root.TryGetProperty("params", out var parameters) ? parameters.Clone() : default);
                }
            }
        }
        catch (Exception)
        {
            // The socket closed or chromium went away; every open call fails below.
        }
        foreach (var id in pending.Keys)
        {
            if (pending.TryRemove(id, out var waiter)) waiter.TrySetException(new InvalidOperationException("chromium closed"));
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try
        {
            // Chromium's helpers end with the browser process.
            if (!process.HasExited) process.Kill();
            process.WaitForExit(2000);
        }
        catch (InvalidOperationException)
        {
        }
        socket.Dispose();
        process.Dispose();
    }
}
