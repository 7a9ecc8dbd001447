/*
 * Turns a song file and a personal voice model into a remixed song by running external tools in a
 * fixed order. First, ffmpeg resamples the source and, for previews, trims it. Next, a separator
 * splits vocals from accompaniment, a voice-conversion script reworks the vocal stem, and ffmpeg
 * mixes the result back over the accompaniment. RunAsync validates the request, derives every path
 * for a per-run job folder, and drives each step through RunCheckedAsync, which throws on a
 * missing executable or a non-zero exit. Preview runs keep intermediates under a dedicated
 * previews folder, delete it afterwards and report whether that cleanup worked.
 */
using System.Globalization;
using System.IO;
using AISongStudio.Local.Models;

namespace AISongStudio.Local.Services;

public sealed class SongPipelineService
{
    /// <summary>
    /// Upper bound for a preview clip: ValidateRequest rejects longer preview durations, and
    /// RunAsync falls back to this value when no duration is given.
    /// </summary>
    public const double MaxPreviewDurationSeconds = 12.0;
    private readonly AppSettings _settings;
    private readonly IProcessRunner _runner;

    public SongPipelineService(AppSettings settings, IProcessRunner runner)
    {
        _settings = settings;
        _runner = runner;
    }

    /// <summary>
    /// Any failing step throws out of here after the finally block has handled preview cleanup, so
    /// the 100 percent report is made only on success. Full runs keep the job folder and stems and
    /// return their paths, while previews return only the final file.
    /// </summary>
    public async Task<PipelineResult> RunAsync(
        PipelineRequest request,
        IProgress<PipelineProgress> progress,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        ValidateRequest(request);
        var dataDirectory = AppPaths.Resolve(_settings.DataDirectory);
        var previewJobsRoot = Path.Combine(dataDirectory, "jobs", "previews");
        // The timestamp (15 characters), a dash and 32 GUID hex digits are cut to 24 characters,
        // leaving yyyyMMdd-HHmmss, a dash and the first 8 GUID digits.
        var jobId = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24];
        var jobRoot = request.IsPreview
            ? Path.Combine(previewJobsRoot, jobId)
            : Path.Combine(dataDirectory, "jobs", jobId);
        var stemsDirectory = Path.Combine(jobRoot, "stems");
        var outputDirectory = request.IsPreview
            ? AppPaths.Resolve(_settings.PreviewOutputDirectory)
            : Path.GetFullPath(request.OutputDirectory);
        // Validation guarantees a duration for previews; for full runs this value only reaches
        // BuildOutputFileName, which does not use it in that branch.
        var durationSeconds = request.DurationSeconds ?? MaxPreviewDurationSeconds;
        var normalizedPath = Path.Combine(
            jobRoot,
            request.IsPreview ? "source-preview-44k.wav" : "source-44k.wav");
        var convertedPath = Path.Combine(jobRoot, "converted-vocal.wav");
        var outputFileName = BuildOutputFileName(request, durationSeconds);
        var finalPath = Path.Combine(outputDirectory, outputFileName);
        // Previews mix into the job folder first so the later trim step can write finalPath, while
        // full runs mix straight to the export location.
        var mixPath = request.IsPreview
            ? Path.Combine(jobRoot, "preview-mix-untrimmed.wav")
            : finalPath;
        var vocalPath = "";
        var instrumentalPath = "";
        var completed = false;
        // Set only once every step has finished; the finally block uses it to decide whether a
        // partial preview file must be removed.
        var previewCleanupSucceeded = false;

        try
        {
            Directory.CreateDirectory(stemsDirectory);
            Directory.CreateDirectory(outputDirectory);
            // The separator is pointed at this model directory below, so it is created before the
            // separator runs.
            Directory.CreateDirectory(AppPaths.Resolve(_settings.SeparatorModelDirectory));

            progress.Report(request.IsPreview
                ? new PipelineProgress(5, "裁剪试听", "正在截取 " + FormatSeconds(durationSeconds) + " 秒本地片段")
                : new PipelineProgress(5, "准备音频", "正在转换为统一采样率"));
            // For previews, -ss and -t placed before -i seek into the input and limit how much is
            // read, and -vn drops any video or cover stream. Both branches write 44.1 kHz stereo
            // 16-bit PCM, so later steps see one format.
            IReadOnlyList<string> normalizeArguments = request.IsPreview
                ? [
                    "-y", "-ss", FormatSeconds(request.StartSeconds), "-t",
                    FormatSeconds(durationSeconds), "-i", request.SongPath,
                    "-vn", "-ar", "44100", "-ac", "2", "-c:a", "pcm_s16le", normalizedPath
                ]
                : [
                    "-y", "-i", request.SongPath, "-ar", "44100", "-ac", "2",
                    "-c:a", "pcm_s16le", normalizedPath
                ];
            await RunCheckedAsync(AppPaths.Resolve(_settings.FfmpegPath),
                normalizeArguments, jobRoot, log, cancellationToken);

            progress.Report(new PipelineProgress(18, "分离歌曲", "正在提取主唱和伴奏"));
            // Any preset label other than the two matched strings, including null, falls through
            // to the low-resource preset.
            var presetId = request.QualityPreset switch
            {
                "高质量" => "vocal_balanced",
                "均衡" => "vocal_rvc",
                _ => "instrumental_low_resource"
            };
            var separatorArguments = new List<string>
            {
                normalizedPath,
                "--ensemble_preset", presetId,
                "--output_dir", stemsDirectory,
                "--model_file_dir", AppPaths.Resolve(_settings.SeparatorModelDirectory),
                "--output_format", "WAV"
            };
            // Only the low-resource preset gets the segment-size override, set to 128.
            if (presetId == "instrumental_low_resource")
            {
                separatorArguments.AddRange(
                    ["--mdxc_override_model_segment_size", "--mdxc_segment_size", "128"]);
            }
            // When a script is configured it is placed first, so the executable runs with the
            // script path as its first argument, followed by the input file.
            if (!string.IsNullOrWhiteSpace(_settings.SeparatorScript))
            {
                separatorArguments.Insert(0, AppPaths.Resolve(_settings.SeparatorScript));
            }
            await RunCheckedAsync(AppPaths.Resolve(_settings.SeparatorExecutable),
                separatorArguments, jobRoot, log, cancellationToken);

            // Names containing "no_vocal" also contain "vocal", so accompaniment-like labels are
            // excluded from the vocal search. A missing stem becomes an exception rather than an
            // empty path.
            vocalPath = FindStem(stemsDirectory, ["vocal", "vocals"], ["instrumental", "karaoke", "no_vocal"])
                ?? throw new InvalidOperationException("分离完成，但没有找到人声音轨。请查看任务日志。");
            instrumentalPath = FindStem(stemsDirectory, ["instrumental", "karaoke", "no_vocal", "accompaniment"], [])
                ?? throw new InvalidOperationException("分离完成，但没有找到伴奏音轨。请查看任务日志。");

            progress.Report(new PipelineProgress(62, "转换音色", "正在置换为个人声音"));
            // This tool runs in its own configured working directory, not the job folder. The
            // index path is passed as given, and validation allows it to be blank.
            await RunCheckedAsync(AppPaths.Resolve(_settings.RvcExecutable),
            [
                AppPaths.Resolve(_settings.RvcScript), "infer",
                "--input-path", vocalPath,
                "--output-path", convertedPath,
                "--pth-path", request.VoiceModelPath,
                "--index-path", request.VoiceIndexPath,
                "--pitch", request.Transpose.ToString(CultureInfo.InvariantCulture),
                "--f0-method", "rmvpe",
                "--embedder-model", "contentvec",
                "--export-format", "WAV",
                "--split-audio"
            ], AppPaths.Resolve(_settings.RvcWorkingDirectory), log, cancellationToken);

            // A zero exit code alone does not count as success; the output file must also exist.
            if (!File.Exists(convertedPath))
                throw new InvalidOperationException("音色转换命令已结束，但没有生成转换后的人声文件。");

            progress.Report(new PipelineProgress(87, "自动混音", "正在合成转换人声和原伴奏"));
            // Volumes are written with two decimals, so 0.8 and 1.25 become volume=0.80 and
            // volume=1.25. normalize=0 stops amix from scaling inputs by the input count,
            // duration=longest keeps the tail of the longer track, and alimiter caps summed peaks
            // at 0.95.
            var filter = string.Format(CultureInfo.InvariantCulture,
                "[0:a]volume={0:0.00}[inst];[1:a]volume={1:0.00}[voc];" +
                "[inst][voc]amix=inputs=2:duration=longest:normalize=0,alimiter=limit=0.95[out]",
                request.InstrumentalVolume, request.VocalVolume);
            await RunCheckedAsync(AppPaths.Resolve(_settings.FfmpegPath),
            [
                "-y", "-i", instrumentalPath, "-i", convertedPath,
                "-filter_complex", filter, "-map", "[out]", "-ar", "44100",
                "-c:a", "pcm_s24le", mixPath
            ], jobRoot, log, cancellationToken);

            if (request.IsPreview)
            {
                progress.Report(new PipelineProgress(96, "封装试听", "正在确认试听文件不超过 12 秒"));
                // Re-encoding with -t caps the exported preview at the requested duration even if
                // the converted vocal came out longer than the trimmed source.
                await RunCheckedAsync(AppPaths.Resolve(_settings.FfmpegPath),
                [
                    "-y", "-i", mixPath, "-t", FormatSeconds(durationSeconds),
                    "-vn", "-ar", "44100", "-ac", "2", "-c:a", "pcm_s24le", finalPath
                ], jobRoot, log, cancellationToken);
            }
            completed = true;
        }
        finally
        {
            // For previews, a failed run's partial output is deleted, and the job folder is
            // removed whether or not the run succeeded. Full runs keep every file.
            if (request.IsPreview)
            {
                if (!completed) TryDeletePreviewOutput(finalPath, log);
                previewCleanupSucceeded = TryDeletePreviewJob(jobRoot, previewJobsRoot, log);
            }
        }

        progress.Report(request.IsPreview
            ? new PipelineProgress(100, "试听生成完成", "12 秒以内的本地试听已经导出")
            : new PipelineProgress(100, "生成完成", "歌曲已经导出"));
        // The last preview flag is !previewCleanupSucceeded, so true there means intermediate
        // files may still be on disk.
        return request.IsPreview
            ? new PipelineResult(
                "", "", "", "", finalPath, true, request.StartSeconds, durationSeconds,
                !previewCleanupSucceeded)
            : new PipelineResult(
                jobRoot, vocalPath, instrumentalPath, convertedPath, finalPath);
    }

    /// <summary>
    /// Searches the folder and all subfolders for .wav files whose label contains any include term
    /// and no exclude term, ignoring case, and picks the largest such file. Returns null when
    /// nothing matches.
    /// </summary>
    private static string? FindStem(string directory, string[] includes, string[] excludes)
    {
        return Directory.EnumerateFiles(directory, "*.wav", SearchOption.AllDirectories)
            .Where(path => includes.Any(term => GetStemLabel(path)
                .Contains(term, StringComparison.OrdinalIgnoreCase)))
            .Where(path => !excludes.Any(term => GetStemLabel(path)
                .Contains(term, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(path => new FileInfo(path).Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// For "song_(Vocals)_preset_x", the marker is found and the text between the last "(" before
    /// it and the marker gives "Vocals". With no "(" the part before the marker is used, and with
    /// no marker the whole name is matched.
    /// </summary>
    private static string GetStemLabel(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        const string marker = ")_preset_";
        var markerIndex = name.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
            return name;
        var labelStart = name.LastIndexOf('(', markerIndex);
        return labelStart < 0 ? name[..markerIndex] : name[(labelStart + 1)..markerIndex];
    }

    /// <summary>
    /// Checks files, ranges and authorization before anything is created on disk, and is public so
    /// callers can check a request up front. Transpose must lie within -24 to 24.
    /// </summary>
    public static void ValidateRequest(PipelineRequest request)
    {
        if (!File.Exists(request.SongPath))
            throw new FileNotFoundException("请选择有效的歌曲文件。", request.SongPath);
        if (!File.Exists(request.VoiceModelPath))
            throw new FileNotFoundException("请选择有效的个人音色模型。", request.VoiceModelPath);
        if (!string.Equals(Path.GetExtension(request.VoiceModelPath), ".pth", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("个人音色模型必须是本人授权的 .pth 文件。");
        if (!string.IsNullOrWhiteSpace(request.VoiceIndexPath) && !File.Exists(request.VoiceIndexPath))
            throw new FileNotFoundException("选择的音色索引文件不存在。", request.VoiceIndexPath);
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
            throw new ArgumentException("歌曲导出目录不能为空。", nameof(request.OutputDirectory));
        if (request.Transpose is < -24 or > 24)
            throw new ArgumentOutOfRangeException(nameof(request.Transpose), "变调范围为 -24 到 24。");
        if (request.IsPreview)
        {
            if (!double.IsFinite(request.StartSeconds) || request.StartSeconds < 0)
                throw new ArgumentOutOfRangeException(
                    nameof(request.StartSeconds), "试听开始位置必须是大于或等于 0 的秒数。");
            // A missing preview duration becomes 0 and is rejected, as are NaN, infinities, zero,
            // negatives and anything above 12 seconds.
            var duration = request.DurationSeconds ?? 0;
            if (!double.IsFinite(duration) || duration is <= 0 || duration > MaxPreviewDurationSeconds)
                throw new ArgumentOutOfRangeException(
                    nameof(request.DurationSeconds),
                    $"试听时长必须大于 0 且不得超过 {MaxPreviewDurationSeconds:0} 秒。");
            // Previews must carry an authorization with scope local_preview, while full runs are
            // checked against local_full only when one is supplied.
            ValidateAuthorization(request.Authorization, "local_preview", requireExplicit: true);
        }
        else if (request.Authorization is not null)
        {
            ValidateAuthorization(request.Authorization, "local_full", requireExplicit: false);
        }
    }

    /// <summary>
    /// The scope is trimmed and then compared exactly and case-sensitively, so a null scope or
    /// different casing fails.
    /// </summary>
    private static void ValidateAuthorization(
        PipelineAuthorization? authorization, string requiredScope, bool requireExplicit)
    {
        if (authorization is null)
        {
            if (requireExplicit)
                throw new UnauthorizedAccessException("试听前必须显式确认歌曲使用权和本人音色模型授权。");
            return;
        }
        if (!authorization.VoiceModelAuthorized)
            throw new UnauthorizedAccessException("未确认音色模型为本人声音或已取得明确授权。");
        if (!authorization.SongRightsConfirmed)
            throw new UnauthorizedAccessException("未确认拥有该歌曲素材的合法使用权。");
        if (!string.Equals(authorization.UsageScope?.Trim(), requiredScope, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("本地引擎拒绝外部分发或与当前任务不匹配的授权范围。");
    }

    /// <summary>
    /// Both names embed the source file name and the current time to the second. Preview names also
    /// include the duration with its dot replaced, so 7.5 becomes "7_5s".
    /// </summary>
    private static string BuildOutputFileName(PipelineRequest request, double durationSeconds)
    {
        var source = Path.GetFileNameWithoutExtension(request.SongPath);
        return request.IsPreview
            ? $"{source}-preview-{FormatSeconds(durationSeconds).Replace('.', '_')}s-{DateTime.Now:yyyyMMdd-HHmmss}.wav"
            : $"{source}-我的声音-{DateTime.Now:yyyyMMdd-HHmmss}.wav";
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in arguments. The format allows up to
    /// three decimals and drops trailing zeros, so 3.0 gives "3" and 1.23456 gives "1.235".
    /// </summary>
    private static string FormatSeconds(double seconds) =>
        seconds.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Refuses to delete anything outside the previews root, and the trailing separator on the root
    /// stops a sibling such as "previews-old" from passing the prefix check. Returns true only if
    /// the folder is gone afterwards. Exceptions are logged, not rethrown, so a cleanup error does
    /// not replace an exception already leaving RunAsync.
    /// </summary>
    private static bool TryDeletePreviewJob(string jobRoot, string previewJobsRoot, Action<string> log)
    {
        try
        {
            var rootPath = Path.GetFullPath(previewJobsRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var jobPath = Path.GetFullPath(jobRoot);
            if (!jobPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                log("跳过试听中间文件清理：任务目录不在受控试听根目录中。");
                return false;
            }
            if (Directory.Exists(jobPath)) Directory.Delete(jobPath, recursive: true);
            return !Directory.Exists(jobPath);
        }
        catch (Exception ex)
        {
            log("试听中间文件清理失败：" + ex.Message.ReplaceLineEndings(" ").Trim());
            return false;
        }
    }

    /// <summary>
    /// Errors are logged and swallowed so that a cleanup failure inside the finally block does not
    /// replace the pipeline's own exception.
    /// </summary>
    private static void TryDeletePreviewOutput(string finalPath, Action<string> log)
    {
        try { if (File.Exists(finalPath)) File.Delete(finalPath); }
        catch (Exception ex)
        {
            log("未完成试听文件清理失败：" + ex.Message.ReplaceLineEndings(" ").Trim());
        }
    }

    /// <summary>
    /// Checks the executable exists, logs the command line, runs it through the injected runner
    /// with the given working directory and token, and turns a non-zero exit code into an
    /// exception.
    /// </summary>
    private async Task RunCheckedAsync(
        string executable, IReadOnlyList<string> arguments, string workingDirectory,
        Action<string> log, CancellationToken cancellationToken)
    {
        if (!File.Exists(executable))
            throw new FileNotFoundException("缺少本地引擎：" + executable + "。请先运行 scripts\\Setup-Engines.ps1。", executable);
        log("> " + Path.GetFileName(executable) + " " + string.Join(' ', arguments.Select(QuoteForLog)));
        var exitCode = await _runner.RunAsync(executable, arguments, workingDirectory, log, cancellationToken);
        if (exitCode != 0)
            throw new InvalidOperationException($"{Path.GetFileName(executable)} 执行失败，退出码 {exitCode}。");
    }

    /// <summary>
    /// Quoting only affects the logged text; the runner receives the argument list as passed.
    /// </summary>
    private static string QuoteForLog(string argument) =>
        argument.Contains(' ') ? "\"" + argument + "\"" : argument;
}
