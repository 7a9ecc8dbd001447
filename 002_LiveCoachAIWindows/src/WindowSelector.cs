/*
 * Lists the visible top-level windows of other processes, ranks them by how much they look like a
 * live-streaming or live-companion window, and holds the one the user picks as a
 * SelectedWindowContext. EnumerateVisibleWindows and TryReadWindow both read a window's title and
 * screen rectangle through the user32 calls in NativeMethods. SelectWindow or UpdateSelectedBounds
 * set the shared selection under syncRoot. A one-second timer then re-reads that window: it drops
 * the selection when the window is gone and rebuilds it when the window moves, resizes or is
 * renamed. LiveCompanionViewportLocator crops a companion window down to its 9:16 preview.
 */
using Drawing = System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace LiveCoachAI.Windows;

internal sealed class WindowSelector : IDisposable
{
    /// <summary>
    /// Each of these keywords found in a title is worth 25 points in ScoreWindow, counting at most
    /// three.
    /// </summary>
    private static readonly string[] LiveWindowKeywords =
    {
        "直播", "live", "stream", "obs", "抖音", "视频号", "wechat", "chrome"
    };

    /// <summary>
    /// Any one of these in a title earns the 180-point companion bonus in ScoreWindow and makes
    /// IsLikelyLiveWindow true.
    /// </summary>
    private static readonly string[] LiveCompanionKeywords =
    {
        "视频号直播伴侣", "直播伴侣", "wechat channels", "live companion"
    };

    /// <summary>
    /// Guards every read and write of selectedWindow; events are always raised after the lock is
    /// released.
    /// </summary>
    private readonly object syncRoot = new();
    private readonly System.Threading.Timer validationTimer;
    private SelectedWindowContext? selectedWindow;
    private bool disposed;

    public WindowSelector()
    {
        // Starts one second after construction and repeats every second on a thread-pool thread,
        // so both events can fire on that thread.
        validationTimer = new System.Threading.Timer(_ => ValidateSelectedWindow(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public event Action<SelectedWindowContext>? SelectedWindowChanged;
    public event Action? SelectedWindowInvalidated;

    public SelectedWindowContext? CurrentSelection
    {
        get
        {
            lock (syncRoot)
            {
                return selectedWindow;
            }
        }
    }

    /// <summary>
    /// Runs the blocking enumeration on the thread pool; a token cancelled before the start gives a
    /// cancelled task.
    /// </summary>
    public Task<IReadOnlyList<WindowInfo>> ScanAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() => EnumerateVisibleWindows(cancellationToken), cancellationToken);
    }

    public IReadOnlyList<WindowInfo> EnumerateVisibleWindows(CancellationToken cancellationToken = default)
    {
        var windows = new List<WindowInfo>();
        // Windows of this process are skipped, so the app's own windows are never offered for
        // selection.
        var currentProcessId = unchecked((uint)Environment.ProcessId);
        // Per-monitor-v2 awareness makes GetWindowRect report physical pixels on scaled monitors;
        // the previous context is put back in the finally block.
        var previousAwareness = NativeMethods.SetThreadDpiAwarenessContext(NativeMethods.DpiAwarenessContextPerMonitorAwareV2);
        try
        {
            NativeMethods.EnumWindows((hwnd, _) =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Returning false stops EnumWindows; the throw comes after the DPI context has
                    // been restored.
                    return false;
                }

                if (!NativeMethods.IsWindowVisible(hwnd))
                {
                    return true;
                }

                NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
                if (processId == currentProcessId)
                {
                    return true;
                }

                // The buffer holds at least 256 characters, with room for the terminator when the
                // title is longer.
                var titleBuilder = new StringBuilder(Math.Max(NativeMethods.GetWindowTextLength(hwnd) + 1, 256));
                NativeMethods.GetWindowText(hwnd, titleBuilder, titleBuilder.Capacity);
                var title = titleBuilder.ToString().Trim();
                if (string.IsNullOrWhiteSpace(title))
                {
                    return true;
                }

                if (!NativeMethods.GetWindowRect(hwnd, out var rect))
                {
                    return true;
                }

                var bounds = rect.ToRectangle();
                if (bounds.Width <= 0 || bounds.Height <= 0)
                {
                    return true;
                }

                windows.Add(new WindowInfo(hwnd, title, bounds, true));
                return true;
            }, IntPtr.Zero);
        }
        finally
        {
            // A zero result means the set call failed and the thread's context was never changed,
            // so nothing is restored.
            if (previousAwareness != IntPtr.Zero)
            {
                NativeMethods.SetThreadDpiAwarenessContext(previousAwareness);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Highest score first; windows with equal scores are ordered by title, ignoring case.
        return windows
            .OrderByDescending(ScoreWindow)
            .ThenBy(window => window.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    public WindowInfo? DetectBestCandidateWindow()
    {
        var windows = EnumerateVisibleWindows();
        return DetectBestCandidateWindow(windows);
    }

    /// <summary>
    /// Returns null for an empty sequence; among equal scores the larger window area wins.
    /// </summary>
    public WindowInfo? DetectBestCandidateWindow(IEnumerable<WindowInfo> windows)
    {
        return windows
            .Select(window => new { Window = window, Score = ScoreWindow(window) })
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => (long)item.Window.Bounds.Width * item.Window.Bounds.Height)
            .FirstOrDefault()?.Window;
    }

    /// <summary>
    /// Example: a 1920x1080 foreground window whose title contains "live", "stream" and "chrome"
    /// gets 10 + 40 + 75 + 45 + 8 (2,073,600 / 250,000) = 178. The companion bonus adds 180 and a
    /// process-hint match adds 300.
    /// </summary>
    public int ScoreWindow(WindowInfo window)
    {
        var score = 0;
        if (window.IsVisible)
        {
            score += 10;
        }

        if (window.Bounds.Width > 800 && window.Bounds.Height > 600)
        {
            score += 40;
        }

        if (MatchesExplicitProcessHint(window.Hwnd))
        {
            score += 300;
        }

        var matchedKeywords = LiveWindowKeywords.Count(keyword => window.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        // The cap keeps a title that stuffs in many keywords from outranking a real companion
        // window.
        score += Math.Min(matchedKeywords, 3) * 25;

        if (LiveCompanionViewportLocator.IsLiveCompanionWindow(window.Title)
            || LiveCompanionKeywords.Any(keyword => window.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            || IsLiveCompanionProcess(window.Hwnd))
        {
            score += 180;
        }

        if (window.Hwnd == NativeMethods.GetForegroundWindow())
        {
            score += 45;
        }

        var area = (long)window.Bounds.Width * window.Bounds.Height;
        // Integer division gives one point per 250,000 pixels, up to 20 points at 5,000,000
        // pixels.
        score += (int)Math.Min(20, area / 250_000);
        return score;
    }

    public bool IsLikelyLiveWindow(WindowInfo window)
    {
        // Windows whose title names this app are rejected before any other test.
        if (window.Title.Contains("LiveCoach AI", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return LiveCompanionViewportLocator.IsLiveCompanionWindow(window.Title)
               || LiveCompanionKeywords.Any(keyword => window.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase))
               || MatchesExplicitProcessHint(window.Hwnd)
               || IsLiveCompanionProcess(window.Hwnd)
               || window.Title.Contains("直播", StringComparison.OrdinalIgnoreCase)
               || window.Title.Contains("视频号", StringComparison.OrdinalIgnoreCase)
               || window.Title.Contains("OBS", StringComparison.OrdinalIgnoreCase)
               || window.Title.Contains("stream", StringComparison.OrdinalIgnoreCase);
    }

    public SelectedWindowContext SelectWindow(WindowInfo window)
    {
        // Reads the window again, so a stale scan entry that has since closed, hidden or lost its
        // title is refused.
        if (!TryReadWindow(window.Hwnd, out var fresh))
        {
            throw new InvalidOperationException("所选窗口已经关闭或不可见，请重新扫描。");
        }

        var capturedAtMs = TimeSyncEngine.GetAdjustedTimestampMs("window");
        TimeSyncRuntime.Calibrator.Record("window", capturedAtMs);
        // A companion window is cropped to its preview. Its flag is passed in the slot that
        // UpdateSelectedBounds fills with autoTrackContentBounds, so the timer crops it again
        // whenever it moves or resizes.
        var isLiveCompanion = LiveCompanionViewportLocator.IsLiveCompanionWindow(fresh.Title) || IsLiveCompanionProcess(fresh.Hwnd);
        var inferredBounds = isLiveCompanion
            ? LiveCompanionViewportLocator.LocateContentBounds(fresh.Bounds)
            : fresh.Bounds;
        var context = new SelectedWindowContext(fresh.Hwnd, fresh.Title, inferredBounds, fresh.Bounds, false, isLiveCompanion, capturedAtMs,
            TimeSyncEngine.GetTimeBucket(capturedAtMs), "window");
        lock (syncRoot)
        {
            selectedWindow = context;
        }

        SelectedWindowChanged?.Invoke(context);
        return context;
    }

    public SelectedWindowContext UpdateSelectedBounds(Drawing.Rectangle bounds, bool manual)
    {
        return UpdateSelectedBounds(bounds, manual, false);
    }

    /// <summary>
    /// Replaces the selected area while keeping the same window. On a vanished window it clears the
    /// selection and raises SelectedWindowInvalidated before throwing.
    /// </summary>
    public SelectedWindowContext UpdateSelectedBounds(Drawing.Rectangle bounds, bool manual, bool autoTrackContentBounds)
    {
        SelectedWindowContext? current;
        lock (syncRoot)
        {
            current = selectedWindow;
        }

        if (current is null)
        {
            throw new InvalidOperationException("请先选择一个直播窗口。");
        }

        if (!TryReadWindow(current.Hwnd, out var fresh))
        {
            ClearSelection();
            SelectedWindowInvalidated?.Invoke();
            throw new InvalidOperationException("所选窗口已经关闭或不可见，请重新扫描。");
        }

        // The area is taken in screen coordinates, raised to at least 32x32, and stored next to
        // the window's current rectangle. The timer uses that rectangle to work out later moves.
        var normalized = NormalizeBounds(bounds);
        var capturedAtMs = TimeSyncEngine.GetAdjustedTimestampMs("window");
        TimeSyncRuntime.Calibrator.Record("window", capturedAtMs);
        var context = new SelectedWindowContext(fresh.Hwnd, fresh.Title, normalized, fresh.Bounds, manual, autoTrackContentBounds, capturedAtMs,
            TimeSyncEngine.GetTimeBucket(capturedAtMs), "window");
        lock (syncRoot)
        {
            selectedWindow = context;
        }

        SelectedWindowChanged?.Invoke(context);
        return context;
    }

    public void ClearSelection()
    {
        lock (syncRoot)
        {
            selectedWindow = null;
        }
    }

    /// <summary>
    /// The disposed check does not stop a callback that is already running.
    /// </summary>
    private void ValidateSelectedWindow()
    {
        if (disposed)
        {
            return;
        }

        SelectedWindowContext? current;
        lock (syncRoot)
        {
            current = selectedWindow;
        }

        if (current is null)
        {
            return;
        }

        // The window is read without holding the lock; the lock is taken again before the
        // selection is changed.
        if (!TryReadWindow(current.Hwnd, out var fresh))
        {
            lock (syncRoot)
            {
                // A window chosen while this check ran is kept.
                if (!ReferenceEquals(selectedWindow, current))
                {
                    return;
                }

                selectedWindow = null;
            }
            SelectedWindowInvalidated?.Invoke();
            return;
        }

        // No event is raised when neither the rectangle nor the exact title has changed.
        if (fresh.Bounds == current.WindowBounds
            && string.Equals(fresh.Title, current.Title, StringComparison.Ordinal))
        {
            return;
        }

        // Without auto-track or manual bounds, the selected area simply follows the whole window
        // rectangle.
        var nextBounds = fresh.Bounds;
        if (current.AutoTrackContentBounds)
        {
            nextBounds = LiveCompanionViewportLocator.LocateContentBounds(fresh.Bounds);
        }
        else if (current.IsManualBounds)
        {
            // Manual areas move with the window but keep their size. Example: the window moves
            // from (100,100) to (150,80), so an area at (300,200) goes to (350,180).
            var delta = new Drawing.Point(fresh.Bounds.Left - current.WindowBounds.Left, fresh.Bounds.Top - current.WindowBounds.Top);
            nextBounds = current.Bounds;
            nextBounds.Offset(delta.X, delta.Y);
        }

        var capturedAtMs = TimeSyncEngine.GetAdjustedTimestampMs("window");
        TimeSyncRuntime.Calibrator.Record("window", capturedAtMs);
        var context = new SelectedWindowContext(fresh.Hwnd, fresh.Title, NormalizeBounds(nextBounds), fresh.Bounds, current.IsManualBounds, current.AutoTrackContentBounds, capturedAtMs,
            TimeSyncEngine.GetTimeBucket(capturedAtMs), "window");
        lock (syncRoot)
        {
            // If another thread changed the selection while this one was being rebuilt, the
            // rebuilt context is dropped.
            if (!ReferenceEquals(selectedWindow, current))
            {
                return;
            }

            selectedWindow = context;
        }

        SelectedWindowChanged?.Invoke(context);
    }

    /// <summary>
    /// A window counts only if it still exists, is visible, has a positive-size rectangle and a
    /// non-blank title.
    /// </summary>
    private static bool TryReadWindow(IntPtr hwnd, out WindowInfo? window)
    {
        window = null;
        if (!NativeMethods.IsWindow(hwnd) || !NativeMethods.IsWindowVisible(hwnd))
        {
            return false;
        }

        if (!NativeMethods.GetWindowRect(hwnd, out var rect))
        {
            return false;
        }

        var bounds = rect.ToRectangle();
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return false;
        }

        var builder = new StringBuilder(Math.Max(NativeMethods.GetWindowTextLength(hwnd) + 1, 256));
        NativeMethods.GetWindowText(hwnd, builder, builder.Capacity);
        var title = builder.ToString().Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        window = new WindowInfo(hwnd, title, bounds, true);
        return true;
    }

    /// <summary>
    /// Keeps the position and raises each side to at least 32; for example, 10x500 becomes 32x500.
    /// </summary>
    private static Drawing.Rectangle NormalizeBounds(Drawing.Rectangle bounds)
    {
        var width = Math.Max(32, bounds.Width);
        var height = Math.Max(32, bounds.Height);
        return new Drawing.Rectangle(bounds.Left, bounds.Top, width, height);
    }

    /// <summary>
    /// Any failure, such as the process having exited, gives false.
    /// </summary>
    private static bool IsLiveCompanionProcess(IntPtr hwnd)
    {
        try
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
            if (processId == 0)
            {
                return false;
            }

            using var process = Process.GetProcessById(unchecked((int)processId));
            return LiveCompanionViewportLocator.IsLiveCompanionProcessName(process.ProcessName);
        }
        catch
        {
            return false;
        }
    }

    private static bool MatchesExplicitProcessHint(IntPtr hwnd)
    {
        // The variable is read on every call and compared with the process name, ignoring case;
        // when it is unset or blank, no window matches.
        var hint = Environment.GetEnvironmentVariable("LIVECOACH_WINDOW_PROCESS_HINT")?.Trim();
        if (string.IsNullOrWhiteSpace(hint))
        {
            return false;
        }

        try
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
            if (processId == 0)
            {
                return false;
            }

            using var process = Process.GetProcessById(unchecked((int)processId));
            return string.Equals(process.ProcessName, hint, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        validationTimer.Dispose();
    }
}

/// <summary>
/// Finds the video preview inside the WeChat Channels live companion window ("直播伴侣"): a title
/// bar on top, the scene list on the left, comments on the right, controls at the bottom and the
/// portrait 9:16 preview centred in what is left.
/// </summary>
internal static class LiveCompanionViewportLocator
{
    public static bool IsLiveCompanionWindow(string title)
        => title.Contains("直播伴侣", StringComparison.Ordinal)
           || title.Contains("live companion", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "Channels" and "Live" must both appear in the name.
    /// </summary>
    public static bool IsLiveCompanionProcessName(string processName)
        => processName.Contains("直播伴侣", StringComparison.Ordinal)
           || processName.Contains("LiveCompanion", StringComparison.OrdinalIgnoreCase)
           || (processName.Contains("Channels", StringComparison.OrdinalIgnoreCase) && processName.Contains("Live", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Other windows keep their bounds; only a window titled as the companion is cropped.
    /// </summary>
    public static Drawing.Rectangle Locate(string title, Drawing.Rectangle windowBounds)
        => IsLiveCompanionWindow(title) ? LocateContentBounds(windowBounds) : windowBounds;

    /// <summary>
    /// Example: a 1600x900 window at (0,0) leaves 928x720 at (272,72) after the panels, and the
    /// 9:16 preview in it is 405x720 at (533,72).
    /// </summary>
    public static Drawing.Rectangle LocateContentBounds(Drawing.Rectangle windowBounds)
    {
        // The side panels take 17% of the width on the left and 25% on the right; the top bar
        // takes 8% of the height and the bottom bar 12%.
        var left = windowBounds.Left + windowBounds.Width * 17 / 100;
        var right = windowBounds.Right - windowBounds.Width * 25 / 100;
        var top = windowBounds.Top + windowBounds.Height * 8 / 100;
        var bottom = windowBounds.Bottom - windowBounds.Height * 12 / 100;
        var width = Math.Max(32, right - left);
        var height = Math.Max(32, bottom - top);
        // When the remaining area is narrower than 9:16, the width sets the size. Example: a
        // 800x1600 window leaves 464x1280 at (136,128), giving a 464x824 preview at (136,356).
        var previewWidth = Math.Max(32, Math.Min(width, height * 9 / 16));
        var previewHeight = Math.Max(32, Math.Min(height, previewWidth * 16 / 9));
        return new Drawing.Rectangle(left + (width - previewWidth) / 2, top + (height - previewHeight) / 2, previewWidth, previewHeight);
    }
}

/// <summary>
/// user32 calls for window enumeration. Off Windows, stubs/user32 answers them from the X display.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// The per-monitor-aware-v2 context, passed to SetThreadDpiAwarenessContext in
    /// EnumerateVisibleWindows.
    /// </summary>
    public static readonly IntPtr DpiAwarenessContextPerMonitorAwareV2 = new(-4);

    /// <summary>
    /// Called once per top-level window; returning false ends the enumeration.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLength(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// FromLTRB makes the width Right minus Left and the height Bottom minus Top, so an empty
        /// or inverted rectangle gives zero or a negative size. Callers reject those.
        /// </summary>
        public Drawing.Rectangle ToRectangle() => Drawing.Rectangle.FromLTRB(Left, Top, Right, Bottom);
    }
}
