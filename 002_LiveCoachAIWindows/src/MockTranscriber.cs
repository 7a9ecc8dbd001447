/*
 * Two IAudioTranscriber implementations turn a recorded WAV segment into an
 * AudioTranscriptionResult holding the text, a status of Success, Empty or Failed, elapsed
 * monotonic milliseconds, a language, an error message and a backend tag. The mock waits briefly
 * and returns a synthetic line unless the segment looks silent. The Whisper variant reads its
 * settings from environment variables and starts an external executable with a templated argument
 * string. It waits for that process under a timeout, then reads the transcript from a .txt file
 * next to the WAV. Inside RunWhisperAsync, exceptions are turned into Failed results.
 */
using System.Diagnostics;

namespace LiveCoachAI.Windows;

internal sealed class MockTranscriber : IAudioTranscriber
{
    public async Task<AudioTranscriptionResult> TranscribeAsync(AudioSegmentRecord segment, string absoluteWavPath, CancellationToken cancellationToken)
    {
        var started = TimeSyncEngine.GetMonotonicRawMs();
        // Nothing here catches cancellation, so a cancelled token makes this delay throw
        // OperationCanceledException to the caller.
        await Task.Delay(25, cancellationToken);
        // Any one condition gives Empty: a non-positive duration, a quality of exactly "silence"
        // (case-sensitive), or an RMS at or below 0.005. For example, rms 0.004 gives Empty and
        // rms 0.006 gives a mock line.
        if (segment.DurationMs <= 0 || string.Equals(segment.CaptureQuality, "silence", StringComparison.Ordinal) || segment.RmsVolume <= 0.005)
        {
            return new AudioTranscriptionResult("", "Empty", TimeSyncEngine.GetMonotonicRawMs() - started, "zh", "", "mock");
        }

        return new AudioTranscriptionResult(
            $"[mock-asr] audio={Path.GetFileName(absoluteWavPath)} durationMs={segment.DurationMs} rms={segment.RmsVolume:F3}",
            "Success",
            TimeSyncEngine.GetMonotonicRawMs() - started,
            "zh",
            "",
            "mock");
    }
}

internal sealed class WhisperTranscriber : IAudioTranscriber
{
    public Task<AudioTranscriptionResult> TranscribeAsync(AudioSegmentRecord segment, string absoluteWavPath, CancellationToken cancellationToken)
    {
        var started = TimeSyncEngine.GetMonotonicRawMs();
        var executable = Environment.GetEnvironmentVariable("LIVECOACH_WHISPER_EXE");
        var model = Environment.GetEnvironmentVariable("LIVECOACH_WHISPER_MODEL");
        // Both variables are required; if either is missing, a Failed result is returned and no
        // process is started.
        if (string.IsNullOrWhiteSpace(executable) || string.IsNullOrWhiteSpace(model))
        {
            return Task.FromResult(new AudioTranscriptionResult(
                "",
                "Failed",
                TimeSyncEngine.GetMonotonicRawMs() - started,
                "",
                "Local Whisper is not configured. Set LIVECOACH_WHISPER_EXE and LIVECOACH_WHISPER_MODEL.",
                "whisper"));
        }

        var language = Environment.GetEnvironmentVariable("LIVECOACH_WHISPER_LANGUAGE");
        if (string.IsNullOrWhiteSpace(language))
        {
            language = "zh";
        }

        var args = Environment.GetEnvironmentVariable("LIVECOACH_WHISPER_ARGS");
        var timeoutMs = GetWhisperTimeoutMs();
        // The setup is synchronous, so the method returns a Task directly and only the process
        // work is asynchronous.
        return RunWhisperAsync(executable, model, language, args, timeoutMs, absoluteWavPath, started, cancellationToken);
    }

    private static async Task<AudioTranscriptionResult> RunWhisperAsync(string executable, string model, string language, string? argumentsTemplate, int timeoutMs, string absoluteWavPath, long started, CancellationToken cancellationToken)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = BuildArguments(argumentsTemplate, absoluteWavPath, model, language),
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return Failed(started, "Unable to start local Whisper process.");
            }

            var exitTask = process.WaitForExitAsync(cancellationToken);
            // The exit wait and the delay race, and both observe the token; if the delay finishes
            // first, the process is killed and reported as timed out.
            var completed = await Task.WhenAny(exitTask, Task.Delay(timeoutMs, cancellationToken));
            if (completed != exitTask)
            {
                TryKill(process);
                return Failed(started, $"Whisper timed out after {timeoutMs} ms.");
            }

            // Awaiting the finished exit task surfaces any exception it holds. ExitCode can be
            // read only after the process has exited. A cancelled wait leaves it running, so it is
            // killed first.
            if (exitTask.IsCanceled)
            {
                TryKill(process);
            }
            await exitTask;
            if (process.ExitCode != 0)
            {
                return Failed(started, $"Whisper exited with code {process.ExitCode}.");
            }

            // With the default template, Whisper writes its txt into the WAV's own directory, so
            // D:\rec\s1.wav maps to D:\rec\s1.txt; a custom template that writes elsewhere
            // produces an Empty result.
            var transcriptPath = Path.ChangeExtension(absoluteWavPath, ".txt");
            var transcript = File.Exists(transcriptPath)
                ? (await File.ReadAllTextAsync(transcriptPath, cancellationToken)).Trim()
                : "";

            return new AudioTranscriptionResult(
                transcript,
                string.IsNullOrWhiteSpace(transcript) ? "Empty" : "Success",
                TimeSyncEngine.GetMonotonicRawMs() - started,
                language,
                "",
                "whisper");
        }
        catch (OperationCanceledException)
        {
            // Cancellation anywhere in the try block, including the transcript read, becomes a
            // Failed result rather than an exception.
            return Failed(started, "Transcription canceled.");
        }
        catch (Exception ex)
        {
            return Failed(started, ex.Message);
        }
    }

    private static AudioTranscriptionResult Failed(long started, string error)
    {
        return new AudioTranscriptionResult("", "Failed", TimeSyncEngine.GetMonotonicRawMs() - started, "", error, "whisper");
    }

    private static string BuildArguments(string? template, string absoluteWavPath, string model, string language)
    {
        // GetDirectoryName returns null for a root path, so the application base directory is used
        // instead.
        var outputDir = Path.GetDirectoryName(absoluteWavPath) ?? AppContext.BaseDirectory;
        var audioNoExt = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(absoluteWavPath));
        // Placeholders are replaced ordinally and inserted verbatim, so quoting depends on the
        // template. For D:\rec\s1.wav, {outputDir} becomes D:\rec and {audioNoExt} becomes
        // D:\rec\s1.
        return (string.IsNullOrWhiteSpace(template) ? "\"{audio}\" --model \"{model}\" --language \"{language}\" --output_format txt --output_dir \"{outputDir}\"" : template)
            .Replace("{audio}", absoluteWavPath, StringComparison.Ordinal)
            .Replace("{audioNoExt}", audioNoExt, StringComparison.Ordinal)
            .Replace("{model}", model, StringComparison.Ordinal)
            .Replace("{language}", language, StringComparison.Ordinal)
            .Replace("{outputDir}", outputDir, StringComparison.Ordinal);
    }

    private static int GetWhisperTimeoutMs()
    {
        // Unparsable values and values under 5000 fall back to 30000; "2000" gives 30000 and
        // "60000" gives 60000.
        return int.TryParse(Environment.GetEnvironmentVariable("LIVECOACH_WHISPER_TIMEOUT_MS"), out var timeoutMs) && timeoutMs >= 5_000
            ? timeoutMs
            : 30_000;
    }

    private static void TryKill(Process process)
    {
        try
        {
            // The process can exit between this check and Kill, and any exception from that race
            // is swallowed.
            if (!process.HasExited)
            {
                // Killing the whole tree also stops any child processes that the executable
                // started.
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
    }
}
