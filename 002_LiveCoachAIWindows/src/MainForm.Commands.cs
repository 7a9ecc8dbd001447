using System.Runtime.InteropServices;
using System.Text.Json;

namespace LiveCoachAI.Windows;

/// <summary>
/// The names the page handler and the timers call, joined to the methods that do those jobs.
/// </summary>
internal sealed partial class MainForm
{
    // The page's pause button toggles, as the command bar's does.
    private void PauseCollecting() => TogglePause();

    private Task GenerateAdviceAsync() => GenerateSuggestionAsync();

    private Task RefreshFastAdviceAsync() => RefreshAdvanceAdviceIfReadyAsync();

    /// <summary>
    /// Appends what the host sees right now (the page state and the current frame) as one line to
    /// quick_log.jsonl in the captures folder, for looking back at a moment later.
    /// </summary>
    private async Task WriteQuickLogAsync()
    {
        var path = Path.Combine(captureStorage.RootDirectory, "quick_log.jsonl");
        var line = JsonSerializer.Serialize(new
        {
            timestampMs = TimeSyncEngine.GetAdjustedTimestampMs(TimeSources.System),
            ui = BuildCoachUiState(),
            frame = CreateDiagnosticFrameTrace(session.CurrentFrame)
        });
        try
        {
            await Task.Run(() =>
            {
                Directory.CreateDirectory(captureStorage.RootDirectory);
                File.AppendAllText(path, line + Environment.NewLine);
            });
            LiveSyncTestLog.Write("QuickLog", "path=" + path);
            statusText.Text = "快速日志已写入：" + path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            statusText.Text = "快速日志写入失败：" + ex.Message;
        }
        PushCoachUiState();
    }

    /// <summary>
    /// Another program may hold the clipboard for a moment, so a failed set is tried up to three
    /// times.
    /// </summary>
    private async Task<bool> TryClipboardSetTextAsync(string text)
    {
        var copied = false;
        if (string.IsNullOrWhiteSpace(text))
        {
            statusText.Text = "没有可复制的内容。";
        }
        else
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    Clipboard.SetText(text);
                    copied = true;
                    statusText.Text = "已复制到剪贴板。";
                    break;
                }
                catch (ExternalException) when (attempt < 3)
                {
                    await Task.Delay(100);
                }
                catch (ExternalException ex)
                {
                    statusText.Text = "复制失败：" + ex.Message;
                    break;
                }
            }
        }
        PushCoachUiState();
        return copied;
    }

    /// <summary>
    /// A streamed first line is shown only while its request still stands, it carries a line, it
    /// came within the main display deadline and the room is still live.
    /// </summary>
    private bool IsFastAdvicePartialStillUsable(FastCoachPartialAdvice partial, CancellationToken cancellationToken, long requestStartedMs)
    {
        if (cancellationToken.IsCancellationRequested || string.IsNullOrWhiteSpace(partial.TeleprompterLine))
        {
            return false;
        }

        var responseAgeMs = Math.Max(0, TimeSyncEngine.GetAdjustedTimestampMs(TimeSources.Advice) - requestStartedMs);
        if (responseAgeMs <= FastAdviceMainDisplayDeadlineMs && IsLiveStatusActive(session.CurrentFrame.LiveStatus))
        {
            return true;
        }

        LiveSyncTestLog.Write(
            "FastAdviceMainDiscarded",
            $"reason=partial_unusable responseAgeMs={responseAgeMs} deadlineMs={FastAdviceMainDisplayDeadlineMs} liveStatus={LiveSyncTestLog.Clean(session.CurrentFrame.LiveStatus)}");
        return false;
    }

    /// <summary>
    /// Reads a file that another thread keeps appending to without shutting that writer out, as
    /// File.ReadLines would.
    /// </summary>
    private static IEnumerable<string> ReadSharedLines(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            yield return line;
        }
    }
}

internal static class DisplayTextExtensions
{
    /// <summary>
    /// The trimmed text, or the fallback when nothing is left.
    /// </summary>
    public static string TrimOrFallback(this string? value, string fallback)
    {
        var trimmed = (value ?? "").Trim();
        return trimmed.Length == 0 ? fallback : trimmed;
    }
}
