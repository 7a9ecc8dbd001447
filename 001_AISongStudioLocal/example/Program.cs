// Renders a preview (at most 12 s) and a full song with the stand-in engines in stubs/.
// Usage: SongRenderExample <song.wav> <voice.pth> [semitones] [--voice-authorized] [--song-rights-confirmed];
// results go to out/ beside the song. The two switches are the user's own confirmations for the preview.
using AISongStudio.Local;
using AISongStudio.Local.Models;
using AISongStudio.Local.Services;

var voiceAuthorized = args.Contains("--voice-authorized");
var songRightsConfirmed = args.Contains("--song-rights-confirmed");
args = args.Where(arg => !arg.StartsWith("--")).ToArray();
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: SongRenderExample <song.wav> <voice.pth> [semitones] [--voice-authorized] [--song-rights-confirmed]");
    return 2;
}
var output = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0]))!, "out");
var settings = new AppSettings
{
    DataDirectory = Path.Combine(output, "data"),
    PreviewOutputDirectory = output,
    FfmpegPath = "/usr/bin/ffmpeg",
    SeparatorExecutable = "/bin/sh",
    SeparatorScript = "stubs/song-separator.sh",
    RvcExecutable = "/bin/sh",
    RvcScript = "stubs/voice-converter.sh",
};
var pipeline = new SongPipelineService(settings, new ProcessRunner());
var request = new PipelineRequest(Path.GetFullPath(args[0]), Path.GetFullPath(args[1]), "", output,
    "节省显存", args.Length > 2 ? int.Parse(args[2]) : 0, 1.0, 0.9);
Directory.CreateDirectory(output);
var logPath = Path.Combine(output, "engines.log");
void Log(string line)
{
    File.AppendAllText(logPath, line + Environment.NewLine);
    if (line.StartsWith("> ")) Console.WriteLine(line);
}

try
{
    var preview = await pipeline.RunAsync(
        request with
        {
            IsPreview = true, DurationSeconds = SongPipelineService.MaxPreviewDurationSeconds,
            Authorization = new PipelineAuthorization(voiceAuthorized, songRightsConfirmed, "local_preview"),
        },
        new ConsoleProgress(), Log, CancellationToken.None);
    Console.WriteLine("preview: " + preview.FinalMixPath);

    var full = await pipeline.RunAsync(request, new ConsoleProgress(), Log, CancellationToken.None);
    Console.WriteLine("song: " + full.FinalMixPath);
    Console.WriteLine("stems: " + full.VocalPath + " | " + full.InstrumentalPath + " | " + full.ConvertedVocalPath);
    Console.WriteLine("engine output: " + logPath);
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
return 0;

sealed class ConsoleProgress : IProgress<PipelineProgress>
{
    public void Report(PipelineProgress value) => Console.WriteLine($"{value.Percent,3}% {value.Stage}: {value.Message}");
}
