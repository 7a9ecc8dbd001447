/*
 * Runs the real MainForm with its WebView2 page on a dedicated STA thread and drives it by
 * evaluating script in the page. It then checks effects outside the page: the status pill,
 * config.json on disk, the clipboard, requests to a local relay and overlay visibility.
 * RunningWindow owns that UI thread, marshals each call onto it through Invoke, and blocks on
 * script results from the test thread. The last test checks LocalEngineSingleInstance both within
 * this process and against a second process started with --local-engine. The constructor
 * initialises TimeSyncRuntime before each test.
 */
using System.Diagnostics;
using System.Net;
using LiveCoachAI.Windows;
using Microsoft.Web.WebView2.WinForms;

namespace LiveCoachAI.Windows.Tests;

public sealed class MainWindowTests
{
    public MainWindowTests() => TimeSyncRuntime.Initialize();

    [Fact]
    public void StartFromThePageSetsCollecting()
    {
        using var window = new RunningWindow();
        window.Click("[data-type=start]");
        // ExecuteScriptAsync returns results JSON-encoded, so the expected text includes the
        // quotes.
        window.WaitForPage("document.getElementById('pill').textContent", "\"采集中\"");
    }

    [Fact]
    public void SavingAiSettingsFromThePageWritesConfigJson()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "config.json");
        // Any earlier config.json is removed, so the file found later must come from this save.
        File.Delete(path);
        using var window = new RunningWindow();
        window.Eval("document.getElementById('apiKey').value = 'ark-page-key'");
        window.Click("#saveAi");
        try
        {
            // The click returns once the script runs, so the file is polled for up to ten seconds.
            Assert.True(WaitUntil(() => File.Exists(path), 10_000));
            Assert.Contains("\"base_url\"", File.ReadAllText(path));
            // The key typed into the page must not appear in config.json; the finally block
            // removes both the file and the stored credential.
            Assert.DoesNotContain("ark-page-key", File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
            OfficialArkCredentialStore.TryDelete();
        }
    }

    [Fact]
    public void CopyFromThePagePutsTheAlertOnTheClipboard()
    {
        using var window = new RunningWindow();
        window.Click("[data-type=copy_highvalue_alert]");
        // The JSON-encoded result is unquoted by trimming the surrounding quotes.
        var alert = window.Eval("document.getElementById('alert').textContent").Trim('"');
        // The clipboard is read on the window's STA thread, since clipboard access requires one.
        Assert.True(WaitUntil(() => window.OnUi(Clipboard.GetText) == alert, 10_000));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ShadowModeKeepsAdviceOffTheOverlayAndTheRelay(bool shadow)
    {
        var relayRequests = 0;
        // Reserves a free port by binding to port 0 and releasing it, so the HttpListener below
        // can take that port as its prefix.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var relay = new HttpListener();
        relay.Prefixes.Add(prefix);
        relay.Start();
        // Background loop that counts each relay request and answers with a small JSON body.
        _ = Task.Run(() =>
        {
            while (relay.IsListening)
            {
                var context = relay.GetContext();
                Interlocked.Increment(ref relayRequests);
                context.Response.Close(System.Text.Encoding.UTF8.GetBytes("{\"ok\":true}"), false);
            }
        });
        // Set before the window is created and cleared in finally, so later tests do not see it.
        Environment.SetEnvironmentVariable("LIVECOACH_RELAY_PUBLIC_URL", prefix);
        try
        {
            using var window = new RunningWindow(shadow);
            // The advice expiry is 20 s past the current adjusted advice time, so the advice is
            // still live when published.
            window.OnUi(() => window.Session.PublishExternalAdvice(
                "先回应她", "FastCoach", "", "", "", "先回应她", "", "high_value_question", "r1", "e1", "", 78,
                TimeSyncEngine.GetAdjustedTimestampMs(TimeSources.Advice) + 20_000, "main", 1, false));
            // Without shadow mode, both a relay request within five seconds and a visible overlay
            // are expected; with it, neither is.
            Assert.Equal(!shadow, WaitUntil(() => Volatile.Read(ref relayRequests) > 0, 5_000));
            Assert.Equal(!shadow, window.OnUi(() => Application.OpenForms.OfType<OverlayForm>().Any(overlay => overlay.Visible)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LIVECOACH_RELAY_PUBLIC_URL", null);
        }
    }

    [Fact]
    public void SecondLocalEngineIsTurnedAway()
    {
        using (var held = LocalEngineSingleInstance.TryAcquire())
        {
            Assert.NotNull(held);
            LocalEngineSingleInstance? other = null;
            // Acquiring from another thread checks that the lock is refused within this process
            // too, not only in another process.
            var thread = new Thread(() => other = LocalEngineSingleInstance.TryAcquire());
            thread.Start();
            thread.Join();
            Assert.Null(other);
            // The built executable runs under mono with --local-engine; while the lock is held, it
            // must exit with code 1.
            using var engine = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "LiveCoachAI.Windows.exe")}\" --local-engine") { UseShellExecute = false })!;
            var exited = engine.WaitForExit(60_000);
            // A process that is still running after a minute is killed, so it does not outlive the
            // test.
            if (!exited) engine.Kill();
            Assert.True(exited);
            Assert.Equal(1, engine.ExitCode);
        }

        // Once the first holder is disposed, the lock can be taken again.
        using var again = LocalEngineSingleInstance.TryAcquire();
        Assert.NotNull(again);
    }

    /// <summary>
    /// Polls at a pace that leaves the window's UI thread free for its own queued work.
    /// </summary>
    private static bool WaitUntil(Func<bool> condition, int timeoutMs)
    {
        // Checks every 200 ms, then once more after the loop, so a condition that turns true right
        // at the deadline still counts.
        for (var waited = 0; waited < timeoutMs; waited += 200)
        {
            if (condition()) return true;
            Thread.Sleep(200);
        }
        return condition();
    }

    /// <summary>
    /// The main window on its own UI thread, as Program.Main runs it; ready once its page shows the
    /// state the window pushed.
    /// </summary>
    private sealed class RunningWindow : IDisposable
    {
        private readonly Thread thread;
        private MainForm form = null!;

        public RunningWindow(bool shadow = false)
        {
            // Signalled from the UI thread when the form is first shown.
            using var shown = new ManualResetEventSlim();
            thread = new Thread(() =>
            {
                // Mono's WinForms context posts every await to the first UI thread the process ever
                // had; this window's thread gets a context of its own.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                // A control created on this thread is the target for BeginInvoke and Invoke, so
                // posted continuations run on this window's thread.
                var marshal = new Control();
                marshal.CreateControl();
                SynchronizationContext.SetSynchronizationContext(new ControlContext(marshal));
                Session = new LiveCoachSession();
                form = new MainForm(Session, false, shadow);
                form.Shown += (_, _) => shown.Set();
                Application.Run(form);
            });
            // WinForms and WebView2 need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            try
            {
                // Waits for Shown, then for non-empty pill text, which shows the page has received
                // the state the window pushed.
                Assert.True(shown.Wait(60_000));
                WaitForPage("document.getElementById('pill').textContent.length > 0", "true");
            }
            catch
            {
                // If startup fails, the window is closed and its thread joined before rethrowing.
                Dispose();
                throw;
            }
        }

        public LiveCoachSession Session { get; private set; } = null!;

        /// <summary>
        /// Runs synchronously on the form's thread and returns its result.
        /// </summary>
        public T OnUi<T>(Func<T> action) => (T)form.Invoke(action);

        public string Eval(string script)
        {
            // CoreWebView2 is null until WebView2 finishes initialising, and that case throws
            // InvalidOperationException, which WaitForPage treats as not ready.
            var core = OnUi(() => form.Controls.OfType<WebView2>().Single().CoreWebView2) ?? throw new InvalidOperationException("page not ready");
            // The script starts on the UI thread, and the test thread blocks on the task; the UI
            // thread stays free to complete it because it is a separate thread.
            return OnUi(() => core.ExecuteScriptAsync(script)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The selector is placed inside single quotes in the script, so it must not itself contain
        /// a single quote.
        /// </summary>
        public void Click(string selector) => Eval($"document.querySelector('{selector}').click()");

        public void WaitForPage(string script, string expected)
        {
            Assert.True(WaitUntil(() =>
            {
                try
                {
                    return Eval(script) == expected;
                }
                catch (InvalidOperationException)
                {
                    // A page that is not ready yet counts as a failed check and keeps the polling
                    // going.
                    return false;
                }
            }, 60_000), script);
        }

        public void Dispose()
        {
            // Close is sent only if the handle exists; closing the form ends Application.Run and
            // lets the thread exit.
            if (form is { IsHandleCreated: true }) form.Invoke(new Action(form.Close));
            thread.Join(30_000);
            // Restores the default that the constructor turned off on its thread.
            WindowsFormsSynchronizationContext.AutoInstall = true;
        }
    }

    /// <summary>
    /// Posts to BeginInvoke and sends to Invoke on one control, and returns itself as its copy, so
    /// every captured context targets the same thread.
    /// </summary>
    private sealed class ControlContext(Control marshal) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => marshal.BeginInvoke(callback, state);

        public override void Send(SendOrPostCallback callback, object? state) => marshal.Invoke(callback, state);

        public override SynchronizationContext CreateCopy() => this;
    }
}
