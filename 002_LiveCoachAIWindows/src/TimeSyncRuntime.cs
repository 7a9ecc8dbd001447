namespace LiveCoachAI.Windows;

/// <summary>
/// Process-wide clock setup: Program.Main calls Initialize first, because GetAdjustedTimestampMs
/// throws for a source that was never registered.
/// </summary>
internal static class TimeSyncRuntime
{
    public static TimeDriftCalibrator Calibrator { get; } = new();

    /// <summary>
    /// Registers every TimeSources constant and starts the calibrator. Calling it again keeps the
    /// learned offsets.
    /// </summary>
    public static void Initialize()
    {
        foreach (var source in new[] { TimeSources.Video, TimeSources.Audio, TimeSources.Metrics, TimeSources.Window, TimeSources.Advice, TimeSources.System })
        {
            TimeSyncEngine.RegisterSource(source);
        }

        Calibrator.Start();
    }
}
