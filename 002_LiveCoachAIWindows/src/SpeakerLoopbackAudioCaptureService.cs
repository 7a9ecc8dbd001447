using System.Text.Json;
using NAudio.Wave;

namespace LiveCoachAI.Windows;

/// <summary>
/// Records what the speakers play (WASAPI loopback: the room mix of host, guests and music) as
/// 16-bit mono WAV segments in captures/audio, cut by <see cref="RealtimeAudioSegmentationPolicy"/>,
/// with the same features, JSONL records and log lines as the dry microphone.
/// </summary>
internal sealed class SpeakerLoopbackAudioCaptureService : IDisposable
{
    internal const string SourceName = "speaker_loopback";

    private readonly string capturesRoot;
    private readonly string audioDirectory;
    private readonly string segmentsPath;
    private readonly object sync = new();
    private readonly RealtimeAudioSegmentationPolicy policy = new();
    private WasapiLoopbackCapture? capture;
    private BufferedWaveProvider? buffered;
    private ISampleProvider? samples;
    private int sampleRate;
    private bool started;
    private bool disposed;
    private WaveFileWriter? writer;
    private string? segmentPath;
    private long segmentStartMs;
    private long segmentSamples;
    private long silentSamples;
    private long clippedSamples;
    private double sumSquares;
    private double peak;

    public SpeakerLoopbackAudioCaptureService(string capturesRoot)
    {
        this.capturesRoot = capturesRoot;
        audioDirectory = Path.Combine(capturesRoot, "audio");
        segmentsPath = Path.Combine(audioDirectory, "speaker_loopback_segments.jsonl");
    }

    public string AudioDirectory => audioDirectory;
    public string SegmentsPath => segmentsPath;

    public bool IsStarted
    {
        get
        {
            lock (sync)
            {
                return started;
            }
        }
    }

    public event Action<AudioSegmentRecord>? SegmentRecorded;

    public void Start()
    {
        lock (sync)
        {
            if (disposed || started)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(audioDirectory);
                capture = new WasapiLoopbackCapture();
                // The mix format is usually extensible float; the converters read its plain equivalent.
                var format = capture.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : capture.WaveFormat;
                buffered = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true, ReadFully = false };
                samples = buffered.ToSampleProvider();
                sampleRate = format.SampleRate;
                capture.DataAvailable += HandleDataAvailable;
                capture.RecordingStopped += HandleRecordingStopped;
                policy.Reset();
                started = true;
                capture.StartRecording();
                LiveSyncTestLog.Write(
                    "AudioCaptureStarted",
                    $"source={SourceName} sampleRate={sampleRate} channels={format.Channels} bits={format.BitsPerSample} encoding={format.Encoding} directory={audioDirectory}");
            }
            catch (Exception ex)
            {
                started = false;
                AudioCaptureService.LogFailure("LoopbackStart", ex.Message);
                capture?.Dispose();
                capture = null;
            }
        }
    }

    public void Stop()
    {
        WasapiLoopbackCapture? stopping;
        lock (sync)
        {
            started = false;
            stopping = capture;
            capture = null;
        }

        if (stopping is null)
        {
            return;
        }

        // Disposing outside the lock lets the capture thread finish a callback that waits on it.
        try
        {
            stopping.DataAvailable -= HandleDataAvailable;
            stopping.Dispose();
        }
        catch (Exception ex)
        {
            AudioCaptureService.LogFailure("LoopbackStop", ex.Message);
        }

        lock (sync)
        {
            CloseSegmentLocked("stop");
        }
        LiveSyncTestLog.Write("AudioCaptureStopped", $"source={SourceName}");
    }

    private void HandleDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (sync)
        {
            if (!started || buffered is null || samples is null || e.BytesRecorded <= 0)
            {
                return;
            }

            try
            {
                // The device format (usually 32-bit float stereo) is read as float samples and
                // averaged to one 16-bit mono channel.
                buffered.AddSamples(e.Buffer, 0, e.BytesRecorded);
                var channels = samples.WaveFormat.Channels;
                var floats = new float[e.BytesRecorded / buffered.WaveFormat.BlockAlign * channels];
                var frames = samples.Read(floats, 0, floats.Length) / channels;
                var pcm = new byte[frames * 2];
                for (var frame = 0; frame < frames; frame++)
                {
                    var sum = 0f;
                    for (var channel = 0; channel < channels; channel++)
                    {
                        sum += floats[frame * channels + channel];
                    }

                    var value = (short)Math.Round(Math.Max(-1f, Math.Min(1f, sum / channels)) * short.MaxValue);
                    pcm[frame * 2] = (byte)value;
                    pcm[frame * 2 + 1] = (byte)(value >> 8);
                    AccumulateLocked(Math.Abs(value / 32768.0));
                }

                WritePcmLocked(pcm, frames);
            }
            catch (Exception ex)
            {
                AudioCaptureService.LogFailure("LoopbackData", ex.Message);
            }
        }
    }

    private void WritePcmLocked(byte[] pcm, int frames)
    {
        if (frames <= 0)
        {
            return;
        }

        if (writer is null)
        {
            // The segment starts when its first packet began, so its time matches the first byte.
            segmentStartMs = TimeSyncEngine.GetAdjustedTimestampMs("audio") - frames * 1000L / sampleRate;
            segmentPath = Path.Combine(audioDirectory, $"{segmentStartMs}_{SourceName}.wav");
            writer = new WaveFileWriter(segmentPath, new WaveFormat(sampleRate, 16, 1));
        }

        writer.Write(pcm, 0, pcm.Length);
        var decision = policy.ObservePcm(pcm, sampleRate);
        if (decision.ShouldClose)
        {
            CloseSegmentLocked(decision.Reason);
        }
    }

    private void AccumulateLocked(double sample)
    {
        segmentSamples++;
        sumSquares += sample * sample;
        peak = Math.Max(peak, sample);
        silentSamples += sample <= AudioCaptureService.SilenceSampleThreshold ? 1 : 0;
        clippedSamples += sample >= AudioCaptureService.ClippingSampleThreshold ? 1 : 0;
    }

    private void CloseSegmentLocked(string cutReason)
    {
        if (writer is null || segmentPath is null)
        {
            return;
        }

        try
        {
            writer.Dispose();
            var durationMs = segmentSamples * 1000L / Math.Max(1, sampleRate);
            var features = AudioCaptureService.CalculateFeatures(segmentSamples, sumSquares, peak, silentSamples, clippedSamples);
            var record = new AudioSegmentRecord
            {
                Source = SourceName,
                StartTimestampMs = segmentStartMs,
                EndTimestampMs = segmentStartMs + durationMs,
                DurationMs = durationMs,
                WavPath = Path.GetRelativePath(capturesRoot, segmentPath).Replace(Path.DirectorySeparatorChar, '/'),
                SampleRate = sampleRate,
                Channels = 1,
                BitsPerSample = 16,
                RmsVolume = features.RmsVolume,
                PeakVolume = features.PeakVolume,
                SilenceRatio = features.SilenceRatio,
                ClippingRatio = features.ClippingRatio,
                CaptureQuality = features.CaptureQuality,
            };
            File.AppendAllText(segmentsPath, JsonSerializer.Serialize(record, AudioCaptureService.JsonOptions) + Environment.NewLine);
            SegmentRecorded?.Invoke(record);
            LiveSyncTestLog.Write(
                "AudioSegmentSaved",
                $"source={SourceName} startTimestampMs={record.StartTimestampMs} endTimestampMs={record.EndTimestampMs} durationMs={durationMs} cut={LiveSyncTestLog.Clean(cutReason)} wavPath={record.WavPath}");
            LiveSyncTestLog.Write(
                "AudioFeatureExtracted",
                $"source={SourceName} startTimestampMs={record.StartTimestampMs} rmsVolume={record.RmsVolume:F6} peakVolume={record.PeakVolume:F6} silenceRatio={record.SilenceRatio:F6} clippingRatio={record.ClippingRatio:F6} captureQuality={record.CaptureQuality}");
        }
        catch (Exception ex)
        {
            AudioCaptureService.LogFailure("LoopbackSegmentClose", ex.Message);
        }
        finally
        {
            writer = null;
            segmentPath = null;
            segmentSamples = silentSamples = clippedSamples = 0;
            sumSquares = peak = 0;
            policy.Reset();
        }
    }

    private void HandleRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is null)
        {
            return;
        }

        AudioCaptureService.LogFailure("LoopbackDevice", e.Exception.Message);
        lock (sync)
        {
            started = false;
            capture = null;
            CloseSegmentLocked("device_stopped");
        }
    }

    public void Dispose()
    {
        Stop();
        lock (sync)
        {
            disposed = true;
        }
    }
}

internal sealed record AudioUiSnapshot(AudioSegmentRecord? Latest, string FullWavPath, int Segments5m, int Failures5m);

internal static class AudioDevices
{
    /// <summary>True when winmm lists at least one recording device.</summary>
    public static bool IsMicrophoneAvailable
    {
        get
        {
            try
            {
                return WaveInEvent.DeviceCount > 0;
            }
            catch (Exception)
            {
                // No winmm on this system.
                return false;
            }
        }
    }
}
