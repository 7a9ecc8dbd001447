using System.Globalization;
using System.Text.Json;

namespace LiveCoachAI.Windows;

/// <summary>
/// Turns the 30 s observation windows (observation_windows.jsonl) into one AI input per window
/// (ai_inputs.jsonl) and one vision summary per window (vision_results.jsonl), both in the captures
/// folder. The vision summary is worked out locally from the window's heartbeats, its screenshots'
/// pixels and its metrics.
/// </summary>
internal sealed class AiInputBuilder
{
    private const double StaticMotion = 0.01;
    private const double MotionEvent = 0.08;
    // The same black-screen line the main window uses for heartbeats.
    private const double DarkBrightness = 0.005;
    // A heartbeat about every 2.5 s fills a 30 s window with 12.
    private const int ExpectedHeartbeats = 12;
    private readonly string capturesRoot;

    public AiInputBuilder(string capturesRoot) => this.capturesRoot = capturesRoot;

    /// <summary>
    /// Without rebuild only windows not yet in ai_inputs.jsonl are added; with it both files are
    /// written anew. Windows not marked analysis-ready are skipped unless includeIncompleteWindows.
    /// </summary>
    public AiInputBuildStats Build(bool rebuild, bool includeIncompleteWindows)
    {
        var windowsPath = Path.Combine(capturesRoot, "observation_windows.jsonl");
        var inputsPath = Path.Combine(capturesRoot, "ai_inputs.jsonl");
        var visionPath = Path.Combine(capturesRoot, "vision_results.jsonl");
        var windows = ReadLines<ObservationWindowRecord>(windowsPath)
            .GroupBy(window => window.WindowStartMs)
            .Select(group => group.Last())
            .OrderBy(window => window.WindowStartMs)
            .ToList();
        var analyzable = windows.Where(window => includeIncompleteWindows || window.IsAnalysisReady).ToList();
        var existing = rebuild
            ? new HashSet<string>()
            : new HashSet<string>(ReadLines<InputIdOnly>(inputsPath).Select(input => input.InputId));
        var inputs = new List<string>();
        var visions = new List<string>();
        foreach (var window in analyzable.Where(window => !existing.Contains(InputIdOf(window))))
        {
            var vision = BuildVision(window);
            visions.Add(JsonSerializer.Serialize(vision, CaptureStorage.JsonOptions));
            inputs.Add(JsonSerializer.Serialize(BuildInput(window, vision), CaptureStorage.JsonOptions));
        }

        Directory.CreateDirectory(capturesRoot);
        if (rebuild)
        {
            File.WriteAllLines(inputsPath, inputs);
            File.WriteAllLines(visionPath, visions);
        }
        else
        {
            File.AppendAllLines(inputsPath, inputs);
            File.AppendAllLines(visionPath, visions);
        }

        return new AiInputBuildStats(
            windows.Count,
            analyzable.Count,
            windows.Count - analyzable.Count,
            existing.Count + inputs.Count,
            ReadLines<VisionIdOnly>(visionPath).Count(),
            inputsPath,
            visionPath);
    }

    private static string InputIdOf(ObservationWindowRecord window) => "window-" + window.WindowStartMs;

    private AiAnalysisInput BuildInput(ObservationWindowRecord window, VisionResult vision)
    {
        var audio = window.AudioSegments.Select(segment => new AiAudioInput(
            segment.SegmentId,
            segment.WavPath,
            segment.StartTimestampMs,
            segment.EndTimestampMs,
            segment.DurationMs,
            new AiAudioQuality(segment.RmsVolume, segment.PeakVolume, segment.SilenceRatio, segment.ClippingRatio, segment.CaptureQuality),
            segment.TranscriptStatus,
            segment.TranscriptLanguage,
            segment.TranscriptText,
            segment.TranscriptLatencyMs,
            segment.TranscriptError,
            segment.TranscriptEngine,
            segment.SpeakerRole,
            segment.SpeakerRoleConfidence,
            segment.VoiceprintSimilarity,
            segment.SpeakerRoleReason)).ToList();
        // Every frame lists the comments still on screen, so each comment counts once, at the
        // first frame that showed it.
        var comments = window.SignalFrames
            .SelectMany(frame => frame.Comments.Select(comment => new AiTextItemInput(frame.TimestampMs, frame.Source, frame.SourceType, comment)))
            .Where(item => !string.IsNullOrWhiteSpace(item.Content))
            .GroupBy(item => item.Content)
            .Select(group => group.First())
            .ToList();
        var screenshots = window.Screenshots.Select(shot =>
        {
            var beat = window.Heartbeats.OrderBy(item => Math.Abs(item.TimestampMs - shot.TimestampMs)).FirstOrDefault();
            return new AiScreenshotInput(
                shot.TimestampMs,
                shot.Type,
                shot.TriggerReason,
                shot.ImagePath,
                shot.OffsetSeconds,
                shot.CompressedSizeBytes is { } bytes ? Math.Round(bytes / 1024d, 1) : null,
                shot.CompressedSizeBytes,
                shot.CompressionStatus,
                beat?.MotionLevel,
                beat?.Brightness,
                beat?.IsFrozen,
                beat?.CaptureQuality ?? "");
        }).ToList();
        var transcriptText = string.Join("\n", audio.Select(item => item.TranscriptText).Where(text => !string.IsNullOrWhiteSpace(text)));
        return new AiAnalysisInput(
            InputIdOf(window),
            $"{window.WindowStartMs}-{window.WindowEndMs}",
            window.WindowStartMs,
            window.WindowEndMs,
            window.FirstTimestampMs,
            window.LastTimestampMs,
            new AiWindowRangeInput(window.WindowStartMs, window.WindowEndMs),
            new AiAudioPackageInput(audio.Min(item => item.StartTimestampMs), audio.Max(item => item.EndTimestampMs), transcriptText, audio),
            new AiTextPackageInput(comments.Count > 0 ? comments[0].TimestampMs : null, comments.Count > 0 ? comments[^1].TimestampMs : null, comments),
            new AiPackageMetadata(
                window.SignalFrames.Count == 0,
                audio.Count == 0,
                comments.Count == 0,
                screenshots.Count == 0,
                window.Screenshots.Where(shot => shot.CompressionStatus.Contains("fail", StringComparison.OrdinalIgnoreCase) && shot.OffsetSeconds.HasValue)
                    .Select(shot => shot.OffsetSeconds!.Value).ToList(),
                window.Heartbeats.Any(beat => beat.IsFrozen == true || beat.Brightness <= DarkBrightness),
                window.RecordCount,
                window.OrphanAudioSegmentCount,
                window.OrphanAudioTranscriptCount),
            new AiInputCompleteness(
                window.SignalFrameCount,
                window.ScreenshotCount,
                window.AudioSegmentCount,
                window.AudioTranscriptCount,
                window.MatchedAudioPairCount,
                window.OrphanAudioSegmentCount,
                window.OrphanAudioTranscriptCount),
            BuildLiveMetrics(window.SignalFrames.LastOrDefault()),
            audio,
            screenshots,
            vision);
    }

    private static AiLiveMetricsInput BuildLiveMetrics(ObservationSignalFrame? frame)
    {
        string Text(string key) => frame?.Metadata.TryGetValue(key, out var value) == true ? value : "";
        int? Number(string key) => int.TryParse(Text(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
        IReadOnlyList<AiCommercialRankInput> Rank(string key)
        {
            try
            {
                return string.IsNullOrWhiteSpace(Text(key))
                    ? Array.Empty<AiCommercialRankInput>()
                    : JsonSerializer.Deserialize<AiCommercialRankInput[]>(Text(key), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? Array.Empty<AiCommercialRankInput>();
            }
            catch (JsonException)
            {
                return Array.Empty<AiCommercialRankInput>();
            }
        }

        return new AiLiveMetricsInput(
            frame?.TimestampMs ?? 0,
            frame?.Source ?? "",
            frame?.SourceType ?? "",
            frame?.ViewerCount,
            Number(SignalMetadata.MetricTotalViewers),
            frame?.CommentCount,
            frame?.LikeCount,
            frame?.GiftCount,
            Number(SignalMetadata.MetricHeat),
            double.TryParse(Text(SignalMetadata.MetricEstimatedRevenueYuan), NumberStyles.Float, CultureInfo.InvariantCulture, out var revenue) ? revenue : null,
            frame?.LiveStatus ?? "",
            Text(SignalMetadata.LiveSessionId),
            Text(SignalMetadata.LiveTitle),
            Text(SignalMetadata.LiveStartTime),
            Text(SignalMetadata.LiveDuration),
            Text(SignalMetadata.LiveIdentity),
            Text(SignalMetadata.LiveChannelName),
            Text(SignalMetadata.RawEngagement),
            Text(SignalMetadata.CommercePanelText),
            Rank(SignalMetadata.CommerceVisibleRankJson),
            Rank(SignalMetadata.CommerceRecentGiftsJson),
            Rank(SignalMetadata.CommerceSessionGiftsJson),
            Rank(SignalMetadata.CommerceOnlineAudienceJson));
    }

    /// <summary>
    /// Tags only what pixels and numbers show: movement, stillness, black or frozen picture, the
    /// screen layout of the screenshots, and sound or silence. Nothing here reads a face, so the
    /// expression tags stay empty.
    /// </summary>
    private VisionResult BuildVision(ObservationWindowRecord window)
    {
        var beats = window.Heartbeats;
        var motions = beats.Where(beat => beat.MotionLevel.HasValue).Select(beat => beat.MotionLevel!.Value).ToList();
        var brightness = beats.Where(beat => beat.Brightness.HasValue).Select(beat => beat.Brightness!.Value).ToList();
        var rms = window.AudioSegments.Where(segment => segment.RmsVolume.HasValue).Select(segment => segment.RmsVolume!.Value).ToList();
        var silence = window.AudioSegments.Where(segment => segment.SilenceRatio.HasValue).Select(segment => segment.SilenceRatio!.Value).ToList();
        var features = new VisionFeatureSummary(
            window.Screenshots.Count,
            beats.Count,
            motions.Count > 0 ? motions.Average() : null,
            motions.Count > 0 ? motions.Max() : null,
            brightness.Count > 0 ? brightness.Average() : null,
            beats.Count(beat => beat.IsFrozen == true),
            motions.Count(motion => motion < StaticMotion),
            brightness.Count(value => value <= DarkBrightness),
            motions.Count(motion => motion >= MotionEvent),
            rms.Count > 0 ? rms.Average() : null,
            silence.Count > 0 ? silence.Average() : null);

        var inspections = window.Screenshots
            .Select(shot => Path.Combine(capturesRoot, shot.ImagePath.Replace('/', Path.DirectorySeparatorChar)))
            .Where(File.Exists)
            .Select(path => VisionReplayEngine.InspectRealtimeFrame(File.ReadAllBytes(path)))
            .ToList();
        var layout = inspections.Count == 0 ? "unknown"
            : inspections.Count(item => item.IsFourPanel) * 2 > inspections.Count ? "four_panel"
            : inspections.Count(item => item.IsSplitScreen) * 2 > inspections.Count ? "split_screen"
            : "solo";

        var behavior = new List<string>();
        if (features.MotionEventCount > 0) behavior.Add("motion_burst");
        if (motions.Count > 0 && features.StaticFrameCount * 5 >= motions.Count * 4) behavior.Add("mostly_still");
        var performance = new List<string>();
        if (window.AudioSegments.Any(segment => !string.IsNullOrWhiteSpace(segment.TranscriptText))) performance.Add("speaking");
        if (features.AverageAudioSilenceRatio >= 0.8) performance.Add("mostly_silent");
        var presentation = new List<string> { layout };
        if (inspections.Any(item => item.HasPkUi)) presentation.Add("pk_ui");
        if (features.DarkFrameCount > 0) presentation.Add("dark_screen");
        if (features.FrozenFrameCount > 0) presentation.Add("frozen_screen");

        var confidence = Math.Round(Math.Min(1d, beats.Count / (double)ExpectedHeartbeats) * (inspections.Count > 0 ? 1d : 0.6d), 2);
        var description = string.Format(
            CultureInfo.InvariantCulture,
            "{0} screenshots ({1}), {2} heartbeats, average motion {3:F3}, average brightness {4:F3}, {5} audio segments",
            window.Screenshots.Count,
            layout,
            beats.Count,
            features.AverageMotionLevel ?? 0,
            features.AverageBrightness ?? 0,
            window.AudioSegments.Count);
        return new VisionResult(
            "vision-" + window.WindowStartMs,
            window.WindowStartMs,
            window.WindowEndMs,
            window.FirstTimestampMs,
            window.LastTimestampMs,
            behavior,
            Array.Empty<string>(),
            performance,
            presentation,
            confidence,
            description,
            features,
            Correlate(window, beats.OrderByDescending(beat => beat.MotionLevel ?? 0).FirstOrDefault()?.TimestampMs ?? (window.WindowStartMs + window.WindowEndMs) / 2));
    }

    /// <summary>
    /// How the room's counts moved before and after the window's strongest movement (its middle
    /// when there is none): first frame to that moment, and that moment to the last frame.
    /// </summary>
    private static VisionEventCorrelation Correlate(ObservationWindowRecord window, long momentMs)
    {
        var frames = window.SignalFrames.OrderBy(frame => frame.TimestampMs).ToList();
        var first = frames.FirstOrDefault();
        var atMoment = frames.LastOrDefault(frame => frame.TimestampMs <= momentMs) ?? first;
        var last = frames.LastOrDefault();
        int? Delta(ObservationSignalFrame? from, ObservationSignalFrame? to, Func<ObservationSignalFrame, int?> value)
            => from is null || to is null || value(from) is not { } start || value(to) is not { } end ? null : end - start;
        return new VisionEventCorrelation(
            Delta(first, atMoment, frame => frame.ViewerCount),
            Delta(atMoment, last, frame => frame.ViewerCount),
            Delta(first, atMoment, frame => frame.CommentCount),
            Delta(atMoment, last, frame => frame.CommentCount),
            Delta(first, atMoment, frame => frame.LikeCount),
            Delta(atMoment, last, frame => frame.LikeCount),
            Delta(first, atMoment, frame => frame.GiftCount),
            Delta(atMoment, last, frame => frame.GiftCount));
    }

    /// <summary>
    /// A line cut short by a crash is left out.
    /// </summary>
    private static IEnumerable<T> ReadLines<T>(string path) where T : class
        => File.Exists(path)
            ? File.ReadAllLines(path).Where(line => !string.IsNullOrWhiteSpace(line)).Select(ObservationWindowBuilder.Parse<T>).OfType<T>()
            : Enumerable.Empty<T>();

    private sealed record InputIdOnly(string InputId);

    private sealed record VisionIdOnly(string VisionResultId);
}
