namespace LiveCoachAI.Windows;

/// <summary>
/// Appends "{adjusted system ms}\t{event}\t{message}" lines to logs/live-sync-test.log under the
/// current directory; readers split each line on its first two tabs.
/// </summary>
internal static class LiveSyncTestLog
{
    private static readonly object Gate = new();

    public static void Write(string eventName, string message)
    {
        var line = $"{TimeSyncEngine.GetAdjustedTimestampMs(TimeSources.System)}\t{Clean(eventName)}\t{Clean(message)}{Environment.NewLine}";
        var directory = Path.Combine(Environment.CurrentDirectory, "logs");
        lock (Gate)
        {
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "live-sync-test.log"), line);
        }
    }

    public static string Clean(string? value)
        => (value ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
}
