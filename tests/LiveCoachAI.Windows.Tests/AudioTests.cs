/*
 * Exercises the audio side end to end with real speech made at test time. espeak-ng speaks
 * sentences into WAVs under the temp root, and sox and ffmpeg reshape them. Environment variables
 * point the capture and whisper paths at those files and at a stub whisper executable. Results are
 * then checked by reading the JSONL records the services write. The quality-gate theory needs no
 * files: it feeds hand-built segment records straight to the static gate.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace LiveCoachAI.Windows.Tests;

/// <summary>Audio capture, transcription and voiceprint; WAVs are spoken by espeak-ng at test time.</summary>
public sealed class AudioTests : TempFolderTests
{
    /// <summary>
    /// The same host sentence is reused, so capture and voiceprint checks compare like text.
    /// </summary>
    private const string Host = "Hello everyone, welcome back to my live stream tonight.";

    /// <summary>
    /// Speak and Sox write paths such as "audio/h1.wav", so the audio folder must exist first.
    /// </summary>
    public AudioTests() => Directory.CreateDirectory(Path.Combine(root, "audio"));

    [Fact]
    public void BothSourcesCutSpeechAndClippingIntoSegmentsInRealTime()
    {
        // Speech, a pause, the same speech 30 dB too loud, a pause; then the stand-ins go quiet.
        Sox(Speak("s.wav", "en-us", Host), "a.wav", "pad 0 1.5");
        // "gain 30" drives the loud copy into clipping; "pad 0 1.5" appends 1.5 s of silence to
        // each copy.
        Sox(Speak("s.wav", "en-us", Host), "b.wav", "gain 30 pad 0 1.5");
        // Given two inputs and one output, sox concatenates them: normal speech, pause, clipped
        // speech, pause.
        Run("sox", $"{Path.Combine(root, "a.wav")} {Path.Combine(root, "b.wav")} {Path.Combine(root, "in.wav")}");
        // Both the microphone and the loopback service read the same concatenated file through
        // these variables.
        Environment.SetEnvironmentVariable("LIVECOACH_WINMM_WAV", Path.Combine(root, "in.wav"));
        Environment.SetEnvironmentVariable("LIVECOACH_LOOPBACK_WAV", Path.Combine(root, "in.wav"));
        using var microphone = new AudioCaptureService(root);
        using var loopback = new SpeakerLoopbackAudioCaptureService(root);
        microphone.Start();
        loopback.Start();
        Assert.True(microphone.IsStarted && loopback.IsStarted);
        // Capture runs in real time, so the test must wait longer than the file lasts, which lets
        // the loopback service record the quiet tail that follows.
        Thread.Sleep(TimeSpan.FromSeconds(9.5));
        microphone.Stop();
        loopback.Stop();

        var dry = Records(microphone.SegmentsPath);
        // The microphone must yield exactly two segments, normal then clipping, with no record for
        // the quiet parts.
        Assert.Equal(new[] { "normal", "clipping" }, dry.Select(record => record.CaptureQuality));
        Assert.All(dry, record => Assert.True(File.Exists(Path.Combine(root, record.WavPath)) && record.RmsVolume > 0.03));
        var mixed = Records(loopback.SegmentsPath);
        Assert.Contains(mixed, record => record.CaptureQuality == "normal" && record.RmsVolume > 0.03);
        Assert.Contains(mixed, record => record.CaptureQuality == "clipping" && record.ClippingRatio >= 0.01);
        // Unlike the microphone, loopback does record the quiet tail, as its last record.
        Assert.Equal("silence", mixed[^1].CaptureQuality);
        Assert.All(mixed, record => Assert.Equal("speaker_loopback", record.Source));
    }

    [Fact]
    public void TranscriptionServiceRunsTheWhisperPathAndGatesSilence()
    {
        var speech = Segment(Speak("audio/1000_speaker_loopback.wav", "en-us", Host), 0.09, 0.0);
        // "vol 0" zeroes every sample. The record has rms 0 and silence ratio 1.0 and is marked
        // "silence", so the gate, not whisper, must answer for it.
        var silent = Segment(Sox(Speak("s.wav", "en-us", Host), "audio/2000_speaker_loopback.wav", "vol 0"), 0.0, 1.0) with { CaptureQuality = "silence" };
        Environment.SetEnvironmentVariable("LIVECOACH_WHISPER_EXE", Path.Combine(RepoRoot(), "stubs", "whisper", "whisper"));
        Environment.SetEnvironmentVariable("LIVECOACH_WHISPER_MODEL", "/usr/share/pocketsphinx/model/en-us");
        Environment.SetEnvironmentVariable("LIVECOACH_WHISPER_LANGUAGE", "en");
        try
        {
            var results = new List<AudioTranscriptRecord>();
            using (var service = new AudioTranscriptionService(root))
            {
                service.TranscriptRecorded += record => { lock (results) results.Add(record); };
                service.Enqueue(speech);
                service.Enqueue(silent);
                // SpinUntil returns false on timeout without failing; disposing the service before
                // reading lets the line-count assertion catch an unfinished queue.
                SpinWait.SpinUntil(() => service.PendingCount == 0, TimeSpan.FromSeconds(30));
            }

            Assert.Equal(2, File.ReadAllLines(Path.Combine(root, "audio", "transcripts.jsonl")).Length);
            // The first result is the speech segment, transcribed by the whisper path; the second
            // is the silent one, closed by the local gate with empty text.
            Assert.Equal(("Success", "whisper", "en"), (results[0].TranscriptStatus, results[0].TranscriptEngine, results[0].TranscriptLanguage));
            Assert.NotEqual("", results[0].TranscriptText);
            Assert.Equal(("Empty", "local-speech-gate", ""), (results[1].TranscriptStatus, results[1].TranscriptEngine, results[1].TranscriptText));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LIVECOACH_WHISPER_EXE", null);
            Environment.SetEnvironmentVariable("LIVECOACH_WHISPER_LANGUAGE", null);
        }
    }

    [Theory]
    [InlineData("speaker_loopback", 400, 0.05, 0.5, 0.1, "normal", "segment_too_short")]
    [InlineData("speaker_loopback", 3000, 0.05, 0.5, 0.1, "silence", "capture_quality_silence")]
    [InlineData("speaker_loopback", 3000, 0.004, 0.5, 0.1, "normal", "rms_below_speech_floor")]
    [InlineData("speaker_loopback", 3000, 0.05, 0.5, 0.98, "normal", "silence_ratio_too_high")]
    [InlineData("microphone_dry", 1000, 0.012, 0.5, 0.7, "normal", "dry_microphone_short_tail")]
    [InlineData("microphone_dry", 3000, 0.008, 0.1, 0.5, "low_volume", "dry_microphone_below_speech_floor")]
    [InlineData("speaker_loopback", 3000, 0.008, 0.1, 0.5, "low_volume", "")]
    public void QualityGateRefusesSegmentsWithoutSpeech(string source, long durationMs, double rms, double peak, double silence, string quality, string reason)
    {
        // The gate returns true exactly when it refuses with a reason. An empty reason means the
        // segment goes on to transcription, as in the last row: loopback at rms 0.008 passes,
        // while microphone_dry with the same numbers is refused.
        var segment = new AudioSegmentRecord { Source = source, DurationMs = durationMs, RmsVolume = rms, PeakVolume = peak, SilenceRatio = silence, CaptureQuality = quality };

        Assert.Equal(reason != "", AudioTranscriptionQualityGate.TryCreatePreflightResult(segment, out _, out var actual));
        Assert.Equal(reason, actual);
    }

    [Fact]
    public void VoiceprintTellsTheHostFromAnotherVoice()
    {
        var voiceprint = new AudioVoiceprintService(root);
        // sessionChanged: true starts a voiceprint for "live-1"; the first Observe has nothing yet
        // to compare against.
        voiceprint.UpdateLiveSession("live-1", sessionChanged: true);
        var first = voiceprint.Observe(Transcript("microphone_dry", Speak("audio/h1.wav", "en-us", Host)));
        voiceprint.Observe(Transcript("microphone_dry", Speak("audio/h2.wav", "en-us", "Thank you so much for the gift, that means a lot to me.")));
        // The host's third line comes as 32-bit float with the extensible format tag.
        Run("ffmpeg", $"-loglevel error -i \"{Path.Combine(root, Speak("audio/h3s.wav", "en-us", "Let us play one more round before we take a short break."))}\" -c:a pcm_f32le \"{Path.Combine(root, "audio", "h3.wav")}\"");
        var host = voiceprint.Observe(Transcript("speaker_loopback", "audio/h3.wav"));
        var guest = voiceprint.Observe(Transcript("speaker_loopback", Speak("audio/g.wav", "en-us+f3", "Let us play one more round before we take a short break.")));

        // The first line becomes the anchor with no similarity score (null).
        Assert.Equal(("anchor_like", null), (first.SpeakerRole, first.VoiceprintSimilarity));
        Assert.Equal("anchor_like", host.SpeakerRole);
        // The float-format copy of the host must still score at least 0.91 against the session
        // voiceprint.
        Assert.True(host.VoiceprintSimilarity >= 0.91, $"host similarity {host.VoiceprintSimilarity}");
        Assert.Equal("other_voice_like", guest.SpeakerRole);
        Assert.True(guest.VoiceprintSimilarity < host.VoiceprintSimilarity, $"guest similarity {guest.VoiceprintSimilarity}");
        voiceprint.UpdateLiveSession("live-2", sessionChanged: true);
        // After switching to "live-2", the voiceprint from "live-1" no longer applies, so the same
        // host file gets "no_session_voiceprint".
        Assert.Equal("no_session_voiceprint", voiceprint.Observe(Transcript("speaker_loopback", "audio/h3.wav")).SpeakerRoleReason);
    }

    private static AudioSegmentRecord Segment(string wavPath, double rms, double silence) =>
        new() { Source = "speaker_loopback", WavPath = wavPath, DurationMs = 3500, RmsVolume = rms, PeakVolume = rms * 4, SilenceRatio = silence };

    private static AudioTranscriptRecord Transcript(string source, string wavPath) =>
        new() { Source = source, WavPath = wavPath, TranscriptStatus = "Success", TranscriptText = "words" };

    /// <summary>
    /// One JSON object per line; a line that does not deserialize throws here rather than being
    /// skipped.
    /// </summary>
    private static List<AudioSegmentRecord> Records(string path) =>
        File.ReadLines(path).Select(line => JsonSerializer.Deserialize<AudioSegmentRecord>(line)!).ToList();

    /// <summary>Speaks the text into root/relative; returns the relative path.</summary>
    private string Speak(string relative, string voice, string text)
    {
        Run("espeak-ng", $"-v {voice} -w \"{Path.Combine(root, relative)}\" \"{text}\"");
        return relative;
    }

    private string Sox(string input, string output, string effects)
    {
        Run("sox", $"\"{Path.Combine(root, input)}\" \"{Path.Combine(root, output)}\" {effects}");
        return output;
    }

    private static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true })!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // The tool's stderr becomes the assertion message when it exits nonzero.
        Assert.True(process.ExitCode == 0, error);
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path when compiled; two folders up from
    /// tests/LiveCoachAI.Windows.Tests is the repository root, which holds stubs/whisper.
    /// </summary>
    private static string RepoRoot([CallerFilePath] string path = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, "..", ".."));
}
