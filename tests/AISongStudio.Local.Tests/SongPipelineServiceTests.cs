/*
 * Renders a generated three-second sine tone through SongPipelineService, using ffmpeg and shell
 * scripts as the separator and voice converter, and checks what lands on disk. Each test gets its
 * own temporary folder from the field initializer, and Dispose deletes it. Render wires the
 * settings to a fresh service per call. An optional IProcessRunner lets a test inject failures
 * while the real commands still run. The last two tests call the static validation and hashing
 * helpers directly, without rendering.
 */
using System.Text.Json;
using AISongStudio.Local.Models;
using AISongStudio.Local.Services;
using Xunit;

namespace AISongStudio.Local.Tests;

public sealed class SongPipelineServiceTests : IDisposable
{
    /// <summary>
    /// Every test instance gets a fresh "song-tests-" folder, so files left by one test never
    /// satisfy another's emptiness checks.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("song-tests-").FullName;
    private readonly AppSettings _settings;
    private readonly PipelineRequest _request;
    private readonly List<string> _log = [];

    public SongPipelineServiceTests()
    {
        _settings = new AppSettings
        {
            DataDirectory = Path.Combine(_dir, "data"), PreviewOutputDirectory = Path.Combine(_dir, "previews"),
            FfmpegPath = "/usr/bin/ffmpeg", SeparatorExecutable = "/bin/sh", SeparatorScript = "stubs/song-separator.sh",
            RvcExecutable = "/bin/sh", RvcScript = "stubs/voice-converter.sh",
        };
        var song = Path.Combine(_dir, "song.wav");
        // Writes a 3-second, 220 Hz, two-channel sine as the input song. Run asserts exit code 0,
        // so a missing ffmpeg fails the constructor and with it every test.
        Run("/usr/bin/ffmpeg", "-f", "lavfi", "-i", "sine=f=220:d=3", "-ac", "2", song);
        // An empty file is enough to serve as the voice model path; the "not pth" case swaps in an
        // .onnx path and expects InvalidDataException.
        File.WriteAllText(Path.Combine(_dir, "me.pth"), "");
        _request = new PipelineRequest(song, Path.Combine(_dir, "me.pth"), "", Path.Combine(_dir, "out"), "均衡", 3, 1.0, 0.9);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Preview cuts from 0.5 s for 2 s by default, authorized with scope "local_preview". The
    /// "wrong scope" case shows that "local_full" is refused for a preview.
    /// </summary>
    private PipelineRequest Preview(double? duration = 2) => _request with
    {
        IsPreview = true, StartSeconds = 0.5, DurationSeconds = duration,
        Authorization = new PipelineAuthorization(true, true, "local_preview"),
    };

    private List<string> Run(string exe, params string[] args)
    {
        var lines = new List<string>();
        // Blocks on .Result because the constructor cannot await; a nonzero exit fails the test
        // here rather than later.
        Assert.Equal(0, new ProcessRunner().RunAsync(exe, args, _dir, lines.Add, default).Result);
        return lines;
    }

    private Task<PipelineResult> Render(PipelineRequest request, IProcessRunner? runner = null) =>
        new SongPipelineService(_settings, runner ?? new ProcessRunner())
            .RunAsync(request, new Progress<PipelineProgress>(), _log.Add, CancellationToken.None);

    [Fact]
    public async Task PreviewIsCappedAndLeavesNoJobFolder()
    {
        var result = await Render(Preview());
        var seconds = double.Parse(Run("/usr/bin/ffprobe", "-v", "error", "-show_entries", "format=duration",
            "-of", "csv=p=0", result.FinalMixPath)[0], System.Globalization.CultureInfo.InvariantCulture);
        // 2 s asked for from a 3 s song starting at 0.5 s fits inside the source, so the trimmed
        // mix must measure between 1.9 and 2.0 s.
        Assert.InRange(seconds, 1.9, 2.0);
        // Preview work must not leave a job folder under data/jobs/previews once the render
        // returns.
        Assert.Empty(Directory.GetDirectories(Path.Combine(_dir, "data", "jobs", "previews")));
        Assert.False(result.IntermediateFilesRetained);
    }

    [Fact]
    public async Task FullRenderWritesMixAndStems()
    {
        var result = await Render(_request);
        // Each of the four outputs must exceed 100 000 bytes, which rules out empty or header-only
        // files.
        Assert.All([result.FinalMixPath, result.VocalPath, result.InstrumentalPath, result.ConvertedVocalPath],
            path => Assert.True(new FileInfo(path).Length > 100_000, path));
        Assert.Equal(Path.Combine(_dir, "out"), Path.GetDirectoryName(result.FinalMixPath));
    }

    /// <summary>
    /// Runs each command for real, so output gets written, then reports exit code 1 whenever the
    /// last argument lies under the preview folder. The result is a half-written preview followed
    /// by a failure.
    /// </summary>
    private sealed class FailingTrim(string previewDirectory) : IProcessRunner
    {
        public async Task<int> RunAsync(string exe, IReadOnlyList<string> args, string cwd, Action<string> log, CancellationToken ct)
        {
            var code = await new ProcessRunner().RunAsync(exe, args, cwd, log, ct);
            return args[^1].StartsWith(previewDirectory) ? 1 : code;
        }
    }

    [Fact]
    public async Task FailingEngineRemovesHalfWrittenPreview()
    {
        var previews = Path.Combine(_dir, "previews");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Render(Preview(), new FailingTrim(previews)));
        // The failed render must delete the preview file it had started writing.
        Assert.Empty(Directory.GetFiles(previews));
        Assert.Empty(Directory.GetDirectories(Path.Combine(_dir, "data", "jobs", "previews")));
    }

    [Theory]
    [InlineData("no song", typeof(FileNotFoundException))]
    [InlineData("not pth", typeof(InvalidDataException))]
    [InlineData("transpose", typeof(ArgumentOutOfRangeException))]
    [InlineData("no authorization", typeof(UnauthorizedAccessException))]
    [InlineData("wrong scope", typeof(UnauthorizedAccessException))]
    [InlineData("duration 12.5", typeof(ArgumentOutOfRangeException))]
    public void ValidateRequestRefuses(string problem, Type expected)
    {
        var model = Path.Combine(_dir, "me.onnx");
        File.WriteAllText(model, "");
        // The default branch asks for a 12.5 s preview, which ValidateRequest must reject as out
        // of range.
        var request = problem switch
        {
            "no song" => _request with { SongPath = Path.Combine(_dir, "missing.wav") },
            "not pth" => _request with { VoiceModelPath = model },
            "transpose" => _request with { Transpose = 25 },
            "no authorization" => Preview() with { Authorization = null },
            "wrong scope" => Preview() with { Authorization = new PipelineAuthorization(true, true, "local_full") },
            _ => Preview(12.5),
        };
        Assert.Throws(expected, () => SongPipelineService.ValidateRequest(request));
    }

    [Fact]
    public void ComputeHashBindsPreviewFieldsOnlyForPreviewsAndNormalizesPaths()
    {
        static string Hash(string json, bool preview) => AiSongTicketRequestBinding.ComputeHash(JsonDocument.Parse(json).RootElement, preview);
        const string a = """{"song_path":"/music/Song.wav","start":1,"duration":5}""";
        const string b = """{"song_path":"/music/x/../song.WAV/","start":2,"duration":5}""";
        // a and b name the same file once case, "x/.." and the trailing slash are normalized, and
        // they differ only in start. Without preview binding the hashes match; with it, start
        // changes the hash.
        Assert.Equal(Hash(a, false), Hash(b, false));
        Assert.NotEqual(Hash(a, true), Hash(b, true));
        // The preview flag itself enters the hash, even for identical JSON.
        Assert.NotEqual(Hash(a, false), Hash(a, true));
    }
}
