/*
 * Records microphone audio through the winmm waveIn functions and splits it into speech segments,
 * each saved as a 16-bit PCM WAV file, logged as one JSON line and raised through SegmentRecorded.
 * Start opens the device at the first sample rate it accepts, queues four 100 ms unmanaged buffers
 * and starts a background thread. The native callback only hands filled headers to that thread,
 * which copies the audio into WriteAudioData and returns the buffer to the driver. WriteAudioData
 * holds a short pre-roll until two speech-like frames in a row open a segment, then cuts it on a
 * pause or a length limit and measures volume, silence and clipping. Fields shared by the buffer
 * thread and callers are guarded by sync. Stop or a failed Start must reset the device, drain and
 * join the thread, and only then free the buffers and close the handle.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using NAudio.Wave;

namespace LiveCoachAI.Windows;

internal sealed class AudioCaptureService : IDisposable
{
    /// <summary>
    /// Written into every segment record and used as the suffix of every WAV file name.
    /// </summary>
    internal const string SourceName = "microphone_dry";

    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Length of each driver buffer, so each frame handed to WriteAudioData is about this long:
    /// 3,200 bytes at 16 kHz mono 16-bit.
    /// </summary>
    private const int BufferDurationMs = 100;
    /// <summary>
    /// Number of buffers kept queued with the driver; while one is processed on the buffer thread
    /// the others keep recording.
    /// </summary>
    private const int BufferCount = 4;
    /// <summary>
    /// Upper bound on audio kept before a segment opens, so the start of the first word is not
    /// lost; with 100 ms frames that is three frames.
    /// </summary>
    private const int PreRollDurationMs = 300;
    /// <summary>
    /// Below this length a segment is never cut for a pause, only for the hard maximum.
    /// </summary>
    private const int MinimumSpeechSegmentDurationMs = 800;
    /// <summary>
    /// Trailing non-speech time that ends a segment; with 100 ms frames seven quiet frames (700 ms)
    /// are needed.
    /// </summary>
    private const int NaturalPauseDurationMs = 650;
    /// <summary>
    /// Once a segment is this long, a shorter pause (SoftMaximumPauseDurationMs, four 100 ms
    /// frames) is enough to cut it.
    /// </summary>
    private const int SoftMaximumSegmentDurationMs = 10_000;
    private const int SoftMaximumPauseDurationMs = 400;
    /// <summary>
    /// A segment is cut here whether or not anyone is still speaking: 150 frames of 100 ms.
    /// </summary>
    private const int HardMaximumSegmentDurationMs = 15_000;
    /// <summary>
    /// A frame counts as speech only if its RMS reaches this level and at least
    /// MinimumSpeechActiveSampleRatio of its samples reach SpeechActiveSampleThreshold; all three
    /// are in the -1..1 scale of int16 / 32768.
    /// </summary>
    private const double SpeechFrameRmsThreshold = 0.018;
    private const double SpeechActiveSampleThreshold = 0.015;
    private const double MinimumSpeechActiveSampleRatio = 0.1;
    /// <summary>
    /// Device id passed to waveInOpen when no device was chosen or a negative id was given;
    /// DeviceId reports it as -1.
    /// </summary>
    private const uint WaveMapper = 0xffffffff;
    /// <summary>
    /// Flags value passed to waveInOpen so the driver calls waveInProc with buffer messages.
    /// </summary>
    private const uint CallbackFunction = 0x00030000;
    private const int MmSysErrNoError = 0;
    /// <summary>
    /// Message code the callback and HandleWaveInMessage accept as a filled buffer; any other
    /// message is ignored.
    /// </summary>
    private const int WimData = 0x3C0;
    /// <summary>
    /// Mask applied to dwFlags before a buffer is queued again, so only this bit survives from the
    /// driver's flags.
    /// </summary>
    private const int WhdrPrepared = 0x00000002;
    /// <summary>
    /// Per-sample and per-segment limits used by AccumulateFeaturesLocked and
    /// ClassifyCaptureQuality to label a finished segment.
    /// </summary>
    internal const double SilenceSampleThreshold = 0.01;
    private const double RmsSilenceThreshold = 0.005;
    private const double SilenceRatioThreshold = 0.95;
    private const double RmsLowVolumeThreshold = 0.03;
    internal const double ClippingSampleThreshold = 0.98;
    private const double ClippingRatioThreshold = 0.01;

    private readonly string capturesRoot;
    private readonly string audioDirectory;
    private readonly string segmentsPath;
    private readonly uint deviceId;
    private readonly string deviceName;
    /// <summary>
    /// Kept in a field for the life of the service so the delegate handed to native code in
    /// waveInOpen stays reachable while the driver can still call it.
    /// </summary>
    private readonly WaveInProc waveInProc;
    /// <summary>
    /// Guards started, stopping, the current segment, the pre-roll and the health window, which
    /// both the buffer thread and callers of Start and Stop touch.
    /// </summary>
    private readonly object sync = new();
    private readonly List<AudioBuffer> buffers = new();
    private readonly Queue<PcmFrame> preRollFrames = new();
    /// <summary>
    /// Handoff from the native callback to the buffer thread: header pointers go in here and
    /// filledSignal wakes the thread to drain them.
    /// </summary>
    private readonly ConcurrentQueue<nint> filledHeaders = new();
    private readonly AutoResetEvent filledSignal = new(false);
    private Thread? bufferThread;
    /// <summary>
    /// Set only by ReleaseWaveInResources; the buffer thread exits after the drain that follows
    /// reading it.
    /// </summary>
    private volatile bool bufferThreadStopping;

    private nint waveInHandle;
    /// <summary>
    /// Format that was passed to the last waveInOpen attempt; after a successful open it describes
    /// every byte written to WAV files.
    /// </summary>
    private WaveFormatEx activeFormat;
    private FileStream? currentSegmentStream;
    private string? currentSegmentPath;
    /// <summary>
    /// The currentSegment fields describe the open WAV file; they are reset together by
    /// OpenSegmentLocked and by the finally block in CloseCurrentSegmentLocked.
    /// </summary>
    private long currentSegmentStartTimestampMs;
    private long currentSegmentBytes;
    private double currentSegmentSumSquares;
    private double currentSegmentPeak;
    private long currentSegmentSamples;
    private long currentSegmentSilentSamples;
    private long currentSegmentClippedSamples;
    private long currentSegmentDurationMs;
    /// <summary>
    /// Time since the last speech-like frame in the open segment; any speech-like frame sets it
    /// back to zero.
    /// </summary>
    private long currentSegmentTrailingQuietMs;
    private long preRollDurationMs;
    private int consecutiveSpeechLikeFrames;
    private bool started;
    private bool stopping;
    private bool disposed;
    /// <summary>
    /// Adjusted timestamp at which the current health window began; stats are written once a
    /// segment ends 60 s or more after it.
    /// </summary>
    private long healthWindowStartedAtMs;
    private AudioHealthAccumulator healthWindow = new();

    /// <summary>
    /// Device choice goes argument first, then the LIVECOACH_DRY_MIC_DEVICE_ID variable; a null or
    /// negative result means the default device. Files land under captures next to the application
    /// unless a root is given.
    /// </summary>
    public AudioCaptureService(string? capturesRoot = null, int? selectedDeviceId = null)
    {
        this.capturesRoot = capturesRoot ?? Path.Combine(AppContext.BaseDirectory, "captures");
        audioDirectory = Path.Combine(this.capturesRoot, "audio", "dry_microphone");
        segmentsPath = Path.Combine(audioDirectory, "dry_microphone_segments.jsonl");
        var resolvedDeviceId = selectedDeviceId ?? ReadConfiguredDeviceId();
        // The checked cast cannot throw here because the pattern has already ruled out negative
        // values.
        deviceId = resolvedDeviceId is >= 0 ? checked((uint)resolvedDeviceId.Value) : WaveMapper;
        deviceName = ResolveDeviceName(resolvedDeviceId);
        // The callback is bound once here so every waveInOpen call passes the same kept delegate.
        waveInProc = QueueFilledBuffer;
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

    /// <summary>
    /// Maps the WaveMapper sentinel back to -1; any chosen device id came from a non-negative int,
    /// so the checked cast fits.
    /// </summary>
    public int DeviceId => deviceId == WaveMapper ? -1 : checked((int)deviceId);
    public string DeviceName => deviceName;

    /// <summary>
    /// Raised once per saved, non-empty segment, after its JSON line is appended.
    /// </summary>
    public event Action<AudioSegmentRecord>? SegmentRecorded;

    /// <summary>
    /// Does nothing after Dispose or while already started. On any failure it logs, undoes partial
    /// setup through CleanupAfterFailedStart and returns without throwing.
    /// </summary>
    public void Start()
    {
        if (disposed)
        {
            return;
        }

        lock (sync)
        {
            if (started)
            {
                return;
            }

            // Cleared before opening so a service stopped earlier can start again; WriteAudioData
            // and HandleWaveInMessage both check it.
            stopping = false;
        }

        try
        {
            Directory.CreateDirectory(audioDirectory);
            // Tries 16 kHz, then 48 kHz, then 44.1 kHz, all mono 16-bit; the || chain stops at the
            // first success, and openError keeps the code from the last attempt that ran.
            var opened = TryOpen(DefaultFormat(16_000), out var openError) ||
                TryOpen(DefaultFormat(48_000), out openError) ||
                TryOpen(DefaultFormat(44_100), out openError);
            if (!opened)
            {
                LogFailure("Start", $"waveInOpen failed code={openError}");
                CleanupAfterFailedStart();
                return;
            }

            bufferThreadStopping = false;
            // Started before any buffer is queued so that every header the driver fills already
            // has a consumer.
            bufferThread = new Thread(ProcessFilledBuffers) { IsBackground = true, Name = "dry-microphone-buffers" };
            bufferThread.Start();
            PrepareBuffers();
            var startResult = AudioNativeMethods.waveInStart(waveInHandle);
            if (startResult != MmSysErrNoError)
            {
                LogFailure("Start", $"waveInStart failed code={startResult}");
                CleanupAfterFailedStart();
                return;
            }

            // Only after waveInStart succeeds does started become true; until then WriteAudioData
            // drops frames and HandleWaveInMessage does not requeue buffers.
            lock (sync)
            {
                started = true;
                healthWindowStartedAtMs = TimeSyncEngine.GetAdjustedTimestampMs("audio");
                healthWindow = new AudioHealthAccumulator();
            }
            LiveSyncTestLog.Write(
                "AudioCaptureStarted",
                $"source={SourceName} deviceId={DeviceId} deviceName={LiveSyncTestLog.Clean(deviceName)} sampleRate={activeFormat.nSamplesPerSec} channels={activeFormat.nChannels} bits={activeFormat.wBitsPerSample} directory={audioDirectory}");
        }
        catch (Exception ex)
        {
            LogFailure("Start", ex.Message);
            CleanupAfterFailedStart();
        }
    }

    /// <summary>
    /// Safe to call when never started: it returns early unless a segment, handle or started flag
    /// remains. Order matters: reset the device, then close the segment and flush stats under the
    /// lock, then drain and free the buffers.
    /// </summary>
    public void Stop()
    {
        bool wasStarted;
        lock (sync)
        {
            // A leftover handle or open segment also counts, so Stop still cleans up after a
            // partial start.
            wasStarted = started || waveInHandle != nint.Zero || currentSegmentStream is not null;
            started = false;
            // With stopping set, buffers the reset returns are neither written nor queued again.
            stopping = true;
        }

        if (!wasStarted)
        {
            return;
        }

        try
        {
            if (waveInHandle != nint.Zero)
            {
                // Returns every queued buffer to the callback, which lets the buffer thread drain
                // them before they are freed.
                AudioNativeMethods.waveInReset(waveInHandle);
            }
        }
        catch (Exception ex)
        {
            LogFailure("StopReset", ex.Message);
        }

        lock (sync)
        {
            // The open segment ends at the current adjusted time and is saved with the cut reason
            // stop; a forced health write follows so a partial window is not lost.
            CloseCurrentSegmentLocked(TimeSyncEngine.GetAdjustedTimestampMs("audio"), "stop");
            ClearPreRollLocked();
            WriteAudioHealthStatsLocked(force: true);
        }

        ReleaseWaveInResources();
        LiveSyncTestLog.Write(
            "AudioCaptureStopped",
            $"source={SourceName} deviceId={DeviceId} deviceName={LiveSyncTestLog.Clean(deviceName)}");
    }

    /// <summary>
    /// Writes the chosen format into activeFormat before the call because waveInOpen takes it by
    /// ref; on failure activeFormat still holds the rejected format until the next attempt.
    /// </summary>
    private bool TryOpen(WaveFormatEx format, out int error)
    {
        activeFormat = format;
        error = AudioNativeMethods.waveInOpen(
            out waveInHandle,
            deviceId,
            ref activeFormat,
            waveInProc,
            nint.Zero,
            CallbackFunction);
        return error == MmSysErrNoError;
    }

    /// <summary>
    /// Sizes each buffer to BufferDurationMs of audio rounded down to whole blocks, at least one
    /// block. At 16 kHz mono 16-bit, 32,000 * 100 / 1,000 = 3,200 bytes; at 44.1 kHz it is 8,820
    /// bytes.
    /// </summary>
    private void PrepareBuffers()
    {
        var bytesPerBuffer = Math.Max(activeFormat.nAvgBytesPerSec * BufferDurationMs / 1000U, activeFormat.nBlockAlign);
        var bufferSize = checked((int)(bytesPerBuffer - bytesPerBuffer % activeFormat.nBlockAlign));
        for (var i = 0; i < BufferCount; i++)
        {
            // Each buffer is added to the list before the native calls, so ReleaseWaveInResources
            // frees it even if preparing or queuing it throws.
            var buffer = new AudioBuffer(bufferSize);
            buffers.Add(buffer);
            buffer.Header.lpData = buffer.Data;
            buffer.Header.dwBufferLength = (uint)bufferSize;
            // The managed Header copy is pushed into the unmanaged block the driver reads; changes
            // to Header after this do not reach the driver.
            Marshal.StructureToPtr(buffer.Header, buffer.HeaderPointer, false);
            var prepareResult = AudioNativeMethods.waveInPrepareHeader(
                waveInHandle,
                buffer.HeaderPointer,
                Marshal.SizeOf<WaveHeader>());
            if (prepareResult != MmSysErrNoError)
            {
                throw new InvalidOperationException($"waveInPrepareHeader failed code={prepareResult}");
            }

            var addResult = AudioNativeMethods.waveInAddBuffer(
                waveInHandle,
                buffer.HeaderPointer,
                Marshal.SizeOf<WaveHeader>());
            if (addResult != MmSysErrNoError)
            {
                throw new InvalidOperationException($"waveInAddBuffer failed code={addResult}");
            }
        }
    }

    /// <summary>
    /// The winmm callback only queues the filled header and signals the buffer thread: the platform
    /// allows no wave calls, locks or file I/O inside it.
    /// </summary>
    private void QueueFilledBuffer(nint handle, int message, nint instance, nint headerPointer, nint reserved)
    {
        if (message == WimData && headerPointer != nint.Zero)
        {
            filledHeaders.Enqueue(headerPointer);
            filledSignal.Set();
        }
    }

    /// <summary>
    /// Runs on the dry-microphone-buffers thread until ReleaseWaveInResources asks it to stop; one
    /// wake-up may drain several queued headers because the event does not count signals.
    /// </summary>
    private void ProcessFilledBuffers()
    {
        while (true)
        {
            filledSignal.WaitOne();
            // Read before draining: once set, every header the reset returned is already queued.
            var stopAfterDrain = bufferThreadStopping;
            while (filledHeaders.TryDequeue(out var headerPointer))
            {
                // waveInHandle is read from the field here; the callback's own handle argument is
                // not queued.
                HandleWaveInMessage(waveInHandle, WimData, nint.Zero, headerPointer, nint.Zero);
            }

            if (stopAfterDrain)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Copies the recorded bytes out of the unmanaged buffer, feeds them to WriteAudioData, then
    /// hands the same header back to the driver unless capture is stopping.
    /// </summary>
    private void HandleWaveInMessage(
        nint handle,
        int message,
        nint instance,
        nint headerPointer,
        nint reserved)
    {
        if (message != WimData || headerPointer == nint.Zero)
        {
            return;
        }

        try
        {
            var header = Marshal.PtrToStructure<WaveHeader>(headerPointer);
            if (header.dwBytesRecorded > 0 && header.lpData != nint.Zero)
            {
                // The copy is needed because the unmanaged buffer is reused by the driver as soon
                // as it is queued again below.
                var data = new byte[(int)header.dwBytesRecorded];
                Marshal.Copy(header.lpData, data, 0, data.Length);
                try
                {
                    WriteAudioData(data);
                }
                catch (Exception ex)
                {
                    // A failed write still queues the buffer again below, so capture goes on.
                    LogFailure("Write", ex.Message);
                }
            }

            // A buffer returned during Stop or a failed start is not queued again, so the driver
            // holds no buffer when the headers are unprepared and freed.
            lock (sync)
            {
                if (!started || stopping || waveInHandle == nint.Zero)
                {
                    return;
                }
            }

            // Clears the byte count and every flag except the prepared bit before the header is
            // written back and queued.
            header.dwBytesRecorded = 0;
            header.dwFlags &= WhdrPrepared;
            Marshal.StructureToPtr(header, headerPointer, false);
            var addResult = AudioNativeMethods.waveInAddBuffer(
                handle,
                headerPointer,
                Marshal.SizeOf<WaveHeader>());
            if (addResult != MmSysErrNoError)
            {
                LogFailure("AddBuffer", $"waveInAddBuffer failed code={addResult}");
            }
        }
        catch (Exception ex)
        {
            LogFailure("Callback", ex.Message);
        }
    }

    /// <summary>
    /// Handles one frame under the lock. With no open segment the frame goes to the pre-roll, and
    /// two speech-like frames in a row open a segment that starts with the whole pre-roll. With a
    /// segment open the frame is appended. Either way the cut rules are checked afterwards.
    /// </summary>
    private void WriteAudioData(byte[] data)
    {
        lock (sync)
        {
            if (!started || stopping)
            {
                return;
            }

            var nowMs = TimeSyncEngine.GetAdjustedTimestampMs("audio");
            var frameDurationMs = CalculatePcmDurationMs(data.Length);
            var speechLike = IsSpeechLikeFrame(data);
            if (currentSegmentStream is null)
            {
                AddPreRollFrameLocked(data, frameDurationMs, speechLike);
                // A non-speech frame resets the run, so only two adjacent speech-like frames open
                // a segment.
                consecutiveSpeechLikeFrames = speechLike ? consecutiveSpeechLikeFrames + 1 : 0;
                if (consecutiveSpeechLikeFrames < 2)
                {
                    return;
                }

                // The start is backdated by the pre-roll length: now 10,000 ms with 300 ms
                // buffered gives a start of 9,700 ms and the file 9700_microphone_dry.wav.
                OpenSegmentLocked(nowMs - preRollDurationMs);
                consecutiveSpeechLikeFrames = 0;
                while (preRollFrames.TryDequeue(out var preRollFrame))
                {
                    WriteCurrentFrameLocked(preRollFrame.Data, preRollFrame.DurationMs, preRollFrame.SpeechLike);
                }
                // The pre-roll was emptied into the segment, so its running length starts again
                // from zero for the next idle period.
                preRollDurationMs = 0;
            }
            else
            {
                WriteCurrentFrameLocked(data, frameDurationMs, speechLike);
            }

            var cutReason = ResolveCutReasonLocked();
            if (!string.IsNullOrEmpty(cutReason))
            {
                // The end time is the start plus the summed frame lengths, not the current clock,
                // so it matches the audio actually written.
                CloseCurrentSegmentLocked(currentSegmentStartTimestampMs + currentSegmentDurationMs, cutReason);
            }
        }
    }

    /// <summary>
    /// Writes a placeholder header with zero data bytes; CloseCurrentSegmentLocked rewrites it with
    /// the real length. FileMode.Create replaces any file with the same start timestamp, and
    /// FileShare.Read lets other readers open the file while it grows.
    /// </summary>
    private void OpenSegmentLocked(long startTimestampMs)
    {
        currentSegmentStartTimestampMs = startTimestampMs;
        currentSegmentBytes = 0;
        currentSegmentSumSquares = 0;
        currentSegmentPeak = 0;
        currentSegmentSamples = 0;
        currentSegmentSilentSamples = 0;
        currentSegmentClippedSamples = 0;
        currentSegmentDurationMs = 0;
        currentSegmentTrailingQuietMs = 0;
        currentSegmentPath = Path.Combine(
            audioDirectory,
            $"{startTimestampMs}_{SourceName}.wav");
        currentSegmentStream = new FileStream(
            currentSegmentPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read);
        WriteWavHeader(currentSegmentStream, activeFormat, 0);
    }

    /// <summary>
    /// Finishes the open segment: it rewrites the WAV header, then either records the segment or
    /// deletes an empty file. The finally block always clears the segment state, so a failure here
    /// never leaves a half-open segment for the next frame.
    /// </summary>
    private void CloseCurrentSegmentLocked(long endTimestampMs, string cutReason = "manual")
    {
        if (currentSegmentStream is null || currentSegmentPath is null)
        {
            return;
        }

        try
        {
            // Seeking to the start overwrites the 44-byte placeholder header in place; the audio
            // after it is untouched.
            currentSegmentStream.Seek(0, SeekOrigin.Begin);
            WriteWavHeader(currentSegmentStream, activeFormat, currentSegmentBytes);
            currentSegmentStream.Flush();
            currentSegmentStream.Dispose();

            if (currentSegmentBytes > 0)
            {
                var features = CalculateCurrentFeaturesLocked();
                var record = new AudioSegmentRecord
                {
                    Source = SourceName,
                    StartTimestampMs = currentSegmentStartTimestampMs,
                    EndTimestampMs = endTimestampMs,
                    DurationMs = Math.Max(0, endTimestampMs - currentSegmentStartTimestampMs),
                    WavPath = NormalizePath(Path.GetRelativePath(capturesRoot, currentSegmentPath)),
                    SampleRate = checked((int)activeFormat.nSamplesPerSec),
                    Channels = activeFormat.nChannels,
                    BitsPerSample = activeFormat.wBitsPerSample,
                    RmsVolume = features.RmsVolume,
                    PeakVolume = features.PeakVolume,
                    SilenceRatio = features.SilenceRatio,
                    ClippingRatio = features.ClippingRatio,
                    CaptureQuality = features.CaptureQuality,
                };
                AppendSegmentRecord(record);
                // Subscribers run while sync is held, on the buffer thread or the thread calling
                // Stop.
                SegmentRecorded?.Invoke(record);
                LiveSyncTestLog.Write(
                    "AudioSegmentSaved",
                    $"source={record.Source} startTimestampMs={record.StartTimestampMs} endTimestampMs={record.EndTimestampMs} durationMs={record.DurationMs} cut={LiveSyncTestLog.Clean(cutReason)} wavPath={record.WavPath} bytes={currentSegmentBytes}");
                LiveSyncTestLog.Write(
                    "AudioFeatureExtracted",
                    $"source={record.Source} startTimestampMs={record.StartTimestampMs} rmsVolume={record.RmsVolume:F6} peakVolume={record.PeakVolume:F6} silenceRatio={record.SilenceRatio:F6} clippingRatio={record.ClippingRatio:F6} captureQuality={record.CaptureQuality}");
                // Runs last, after the record, the event and the logs, so the health window only
                // counts segments that were fully reported.
                UpdateHealthStatsLocked(record);
            }
            else
            {
                // A segment with no audio bytes leaves no record and no event, only a removed
                // file.
                TryDelete(currentSegmentPath);
            }
        }
        catch (Exception ex)
        {
            LogFailure("SegmentClose", ex.Message);
        }
        finally
        {
            try
            {
                currentSegmentStream?.Dispose();
            }
            catch (IOException)
            {
                // The failure that left the file open was logged above.
            }
            currentSegmentStream = null;
            currentSegmentPath = null;
            currentSegmentStartTimestampMs = 0;
            currentSegmentBytes = 0;
            currentSegmentSumSquares = 0;
            currentSegmentPeak = 0;
            currentSegmentSamples = 0;
            currentSegmentSilentSamples = 0;
            currentSegmentClippedSamples = 0;
            currentSegmentDurationMs = 0;
            currentSegmentTrailingQuietMs = 0;
        }
    }

    /// <summary>
    /// Updates the trailing quiet time: a speech-like frame sets it to zero and any other frame
    /// adds its own length.
    /// </summary>
    private void WriteCurrentFrameLocked(byte[] data, long durationMs, bool speechLike)
    {
        if (currentSegmentStream is null)
        {
            return;
        }

        currentSegmentStream.Write(data, 0, data.Length);
        currentSegmentBytes += data.Length;
        currentSegmentDurationMs += durationMs;
        currentSegmentTrailingQuietMs = speechLike ? 0 : currentSegmentTrailingQuietMs + durationMs;
        AccumulateFeaturesLocked(data);
    }

    /// <summary>
    /// Rules are checked in this order: the hard maximum wins even under the minimum length; no
    /// other cut happens before 800 ms; then a natural pause; then the shorter pause allowed past
    /// 10 s. An empty string means keep recording.
    /// </summary>
    private string ResolveCutReasonLocked()
    {
        if (currentSegmentDurationMs >= HardMaximumSegmentDurationMs)
        {
            return "hard_max_duration";
        }

        if (currentSegmentDurationMs < MinimumSpeechSegmentDurationMs)
        {
            return "";
        }

        if (currentSegmentTrailingQuietMs >= NaturalPauseDurationMs)
        {
            return "natural_pause";
        }

        if (currentSegmentDurationMs >= SoftMaximumSegmentDurationMs &&
            currentSegmentTrailingQuietMs >= SoftMaximumPauseDurationMs)
        {
            return "soft_max_pause";
        }

        return "";
    }

    /// <summary>
    /// Drops the oldest frames while the total exceeds 300 ms, but always keeps the newest one.
    /// Four 100 ms frames total 400 ms, so one is dropped, leaving 300 ms.
    /// </summary>
    private void AddPreRollFrameLocked(byte[] data, long durationMs, bool speechLike)
    {
        preRollFrames.Enqueue(new PcmFrame(data, durationMs, speechLike));
        preRollDurationMs += durationMs;
        while (preRollDurationMs > PreRollDurationMs && preRollFrames.Count > 1)
        {
            preRollDurationMs -= preRollFrames.Dequeue().DurationMs;
        }
    }

    /// <summary>
    /// Also resets the speech-frame run so a new start needs two fresh speech-like frames.
    /// </summary>
    private void ClearPreRollLocked()
    {
        preRollFrames.Clear();
        preRollDurationMs = 0;
        consecutiveSpeechLikeFrames = 0;
    }

    /// <summary>
    /// Rounds to whole milliseconds and never returns less than 1, so every frame advances segment
    /// time. Example: 3,200 bytes at 32,000 bytes per second gives 100 ms.
    /// </summary>
    private long CalculatePcmDurationMs(int byteLength)
    {
        var bytesPerSecond = Math.Max(1L, activeFormat.nAvgBytesPerSec);
        return Math.Max(1L, (long)Math.Round(byteLength * 1000.0 / bytesPerSecond));
    }

    /// <summary>
    /// Reads the bytes as little-endian 16-bit samples scaled to -1..1 and ignores a trailing odd
    /// byte. For a 1,600-sample frame it needs RMS at least 0.018 and at least 160 samples at 0.015
    /// or more; an empty frame is never speech.
    /// </summary>
    private static bool IsSpeechLikeFrame(byte[] data)
    {
        var usableLength = data.Length - data.Length % sizeof(short);
        var sampleCount = usableLength / sizeof(short);
        if (sampleCount <= 0)
        {
            return false;
        }

        double sumSquares = 0;
        var activeSamples = 0;
        for (var offset = 0; offset < usableLength; offset += sizeof(short))
        {
            var sample = Math.Abs(BitConverter.ToInt16(data, offset) / 32768.0);
            sumSquares += sample * sample;
            if (sample >= SpeechActiveSampleThreshold)
            {
                activeSamples++;
            }
        }

        var rmsVolume = Math.Sqrt(sumSquares / sampleCount);
        var activeSampleRatio = (double)activeSamples / sampleCount;
        return rmsVolume >= SpeechFrameRmsThreshold && activeSampleRatio >= MinimumSpeechActiveSampleRatio;
    }

    private void AppendSegmentRecord(AudioSegmentRecord record)
    {
        try
        {
            Directory.CreateDirectory(audioDirectory);
            File.AppendAllText(
                segmentsPath,
                JsonSerializer.Serialize(record, JsonOptions) + Environment.NewLine);
        }
        catch (Exception ex)
        {
            LogFailure("SegmentRecord", ex.Message);
        }
    }

    private void AccumulateFeaturesLocked(byte[] data)
    {
        // Every format Start tries is 16-bit PCM (tag 1), so this passes for them; with any other
        // format no samples are counted and the segment is labeled silence.
        if (activeFormat.wBitsPerSample != 16 || activeFormat.wFormatTag != 1)
        {
            return;
        }

        var usableLength = data.Length - data.Length % sizeof(short);
        for (var offset = 0; offset < usableLength; offset += sizeof(short))
        {
            // Values are scaled the same way as in IsSpeechLikeFrame, so a full-scale sample is
            // near 1.0 and silence and clipping share one scale.
            var sample = Math.Abs(BitConverter.ToInt16(data, offset) / 32768.0);
            currentSegmentSumSquares += sample * sample;
            currentSegmentPeak = Math.Max(currentSegmentPeak, sample);
            currentSegmentSamples++;
            if (sample <= SilenceSampleThreshold)
            {
                currentSegmentSilentSamples++;
            }
            if (sample >= ClippingSampleThreshold)
            {
                currentSegmentClippedSamples++;
            }
        }
    }

    private AudioFeatureSnapshot CalculateCurrentFeaturesLocked()
        => CalculateFeatures(currentSegmentSamples, currentSegmentSumSquares, currentSegmentPeak, currentSegmentSilentSamples, currentSegmentClippedSamples);

    /// <summary>
    /// With no samples it returns RMS 0, peak 0, silence ratio 1 and quality silence. Example:
    /// 1,000 samples with sum of squares 1.0 give RMS 0.0316; 200 silent samples give 0.2; no
    /// clipping gives the label normal.
    /// </summary>
    internal static AudioFeatureSnapshot CalculateFeatures(
        long currentSegmentSamples,
        double currentSegmentSumSquares,
        double currentSegmentPeak,
        long currentSegmentSilentSamples,
        long currentSegmentClippedSamples)
    {
        if (currentSegmentSamples <= 0)
        {
            return new AudioFeatureSnapshot(0, 0, 1, 0, "silence");
        }

        var rmsVolume = Math.Sqrt(currentSegmentSumSquares / currentSegmentSamples);
        var silenceRatio = (double)currentSegmentSilentSamples / currentSegmentSamples;
        var clippingRatio = (double)currentSegmentClippedSamples / currentSegmentSamples;
        var captureQuality = ClassifyCaptureQuality(rmsVolume, silenceRatio, clippingRatio);
        return new AudioFeatureSnapshot(
            RoundMetric(rmsVolume),
            RoundMetric(currentSegmentPeak),
            RoundMetric(silenceRatio),
            RoundMetric(clippingRatio),
            captureQuality);
    }

    /// <summary>
    /// Checks run in order, so a mostly silent segment is silence even if it clips, and clipping
    /// outranks low volume. Example: RMS 0.02, silence 0.5 and clipping 0 give low_volume.
    /// </summary>
    private static string ClassifyCaptureQuality(double rmsVolume, double silenceRatio, double clippingRatio)
    {
        if (rmsVolume <= RmsSilenceThreshold || silenceRatio >= SilenceRatioThreshold)
        {
            return "silence";
        }
        if (clippingRatio >= ClippingRatioThreshold)
        {
            return "clipping";
        }
        if (rmsVolume < RmsLowVolumeThreshold)
        {
            return "low_volume";
        }
        return "normal";
    }

    /// <summary>
    /// Each record adds to the segment count and the RMS and peak sums; normal segments add to no
    /// quality counter. The record's end timestamp serves as the clock for the 60 s check.
    /// </summary>
    private void UpdateHealthStatsLocked(AudioSegmentRecord record)
    {
        healthWindow.Segments++;
        healthWindow.RmsSum += record.RmsVolume;
        healthWindow.PeakSum += record.PeakVolume;
        if (string.Equals(record.CaptureQuality, "silence", StringComparison.Ordinal))
        {
            healthWindow.Silence++;
        }
        else if (string.Equals(record.CaptureQuality, "clipping", StringComparison.Ordinal))
        {
            healthWindow.Clipping++;
        }
        else if (string.Equals(record.CaptureQuality, "low_volume", StringComparison.Ordinal))
        {
            healthWindow.LowVolume++;
        }
        WriteAudioHealthStatsLocked(force: false, nowTimestampMs: record.EndTimestampMs);
    }

    /// <summary>
    /// Writes averages over the window and starts a new one; without force it waits until 60 s have
    /// passed since the window began. An empty window writes nothing and keeps its start time.
    /// </summary>
    private void WriteAudioHealthStatsLocked(bool force, long? nowTimestampMs = null)
    {
        if (healthWindow.Segments <= 0)
        {
            return;
        }

        var now = nowTimestampMs ?? TimeSyncEngine.GetAdjustedTimestampMs("audio");
        if (!force && now - healthWindowStartedAtMs < 60_000)
        {
            return;
        }

        LiveSyncTestLog.Write(
            "AudioHealthStats",
            $"segments={healthWindow.Segments} silence={healthWindow.Silence} clipping={healthWindow.Clipping} lowVolume={healthWindow.LowVolume} avgRms={RoundMetric(healthWindow.RmsSum / healthWindow.Segments):F6} avgPeak={RoundMetric(healthWindow.PeakSum / healthWindow.Segments):F6}");
        healthWindowStartedAtMs = now;
        healthWindow = new AudioHealthAccumulator();
    }

    /// <summary>
    /// Also used when the device never opened; then only the lock block and the freeing of buffers
    /// and thread do any work.
    /// </summary>
    private void CleanupAfterFailedStart()
    {
        if (waveInHandle != nint.Zero)
        {
            // Buffers already queued must come back from the driver before they are freed.
            AudioNativeMethods.waveInReset(waveInHandle);
        }

        lock (sync)
        {
            started = false;
            // Setting stopping makes the buffers returned by the reset pass through without being
            // written or queued again.
            stopping = true;
            CloseCurrentSegmentLocked(TimeSyncEngine.GetAdjustedTimestampMs("audio"), "failed_start");
            ClearPreRollLocked();
        }

        ReleaseWaveInResources();
    }

    /// <summary>
    /// Order matters: join the buffer thread, unprepare and free each buffer, clear the list, then
    /// close the handle. The list is cleared so the next Start prepares fresh buffers.
    /// </summary>
    private void ReleaseWaveInResources()
    {
        // The buffer thread handles what the reset returned and ends before any header is freed.
        if (bufferThread is not null)
        {
            bufferThreadStopping = true;
            filledSignal.Set();
            bufferThread.Join();
            bufferThread = null;
            // A header returned after the last drain is about to be freed, so the next start must
            // not see it.
            while (filledHeaders.TryDequeue(out _))
            {
            }
        }

        foreach (var buffer in buffers)
        {
            try
            {
                if (waveInHandle != nint.Zero)
                {
                    AudioNativeMethods.waveInUnprepareHeader(
                        waveInHandle,
                        buffer.HeaderPointer,
                        Marshal.SizeOf<WaveHeader>());
                }
            }
            catch (Exception ex)
            {
                LogFailure("UnprepareBuffer", ex.Message);
            }

            // Freed even when unprepare fails or no handle remains, so the unmanaged memory is not
            // kept.
            buffer.Dispose();
        }
        buffers.Clear();

        if (waveInHandle != nint.Zero)
        {
            try
            {
                var result = AudioNativeMethods.waveInClose(waveInHandle);
                if (result != MmSysErrNoError)
                {
                    LogFailure("Close", $"waveInClose failed code={result}");
                }
            }
            catch (Exception ex)
            {
                LogFailure("Close", ex.Message);
            }
            finally
            {
                // Cleared even if close failed, so later Stop calls do not treat the service as
                // still holding a device.
                waveInHandle = nint.Zero;
            }
        }
    }

    /// <summary>
    /// Builds mono 16-bit PCM at the given rate; block align is 2 bytes, so 16 kHz needs 32,000
    /// bytes per second.
    /// </summary>
    private static WaveFormatEx DefaultFormat(int sampleRate)
    {
        const ushort bitsPerSample = 16;
        const ushort channels = 1;
        var blockAlign = (ushort)(channels * bitsPerSample / 8);
        return new WaveFormatEx
        {
            wFormatTag = 1,
            nChannels = channels,
            nSamplesPerSec = (uint)sampleRate,
            nAvgBytesPerSec = (uint)(sampleRate * blockAlign),
            nBlockAlign = blockAlign,
            wBitsPerSample = bitsPerSample,
            cbSize = 0,
        };
    }

    /// <summary>
    /// Writes the 44-byte canonical PCM WAV header: RIFF size is 36 plus the data length, then a
    /// 16-byte fmt chunk and the data chunk length. The writer leaves the stream open so the caller
    /// keeps writing audio or disposes it.
    /// </summary>
    private static void WriteWavHeader(Stream stream, WaveFormatEx format, long dataBytes)
    {
        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        writer.Write("RIFF"u8);
        writer.Write((uint)(36 + dataBytes));
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16U);
        writer.Write(format.wFormatTag);
        writer.Write(format.nChannels);
        writer.Write(format.nSamplesPerSec);
        writer.Write(format.nAvgBytesPerSec);
        writer.Write(format.nBlockAlign);
        writer.Write(format.wBitsPerSample);
        writer.Write("data"u8);
        writer.Write((uint)dataBytes);
    }

    private static double RoundMetric(double value)
    {
        // Rounds to six decimals, midpoint away from zero, for every metric stored in records and
        // stats.
        return Math.Round(value, 6, MidpointRounding.AwayFromZero);
    }

    private static string NormalizePath(string path)
    {
        return path.Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// A missing, non-numeric or negative value yields null, which leaves device selection to the
    /// default device.
    /// </summary>
    private static int? ReadConfiguredDeviceId()
    {
        var value = Environment.GetEnvironmentVariable("LIVECOACH_DRY_MIC_DEVICE_ID");
        if (!int.TryParse(value, out var parsed) || parsed < 0)
        {
            return null;
        }

        return parsed;
    }

    /// <summary>
    /// Asks NAudio for the product name only for an id inside the device count; otherwise, or if
    /// the lookup throws, it falls back to windows-default-input for no or negative id and device-N
    /// for the rest.
    /// </summary>
    private static string ResolveDeviceName(int? selectedDeviceId)
    {
        try
        {
            if (selectedDeviceId is >= 0 && selectedDeviceId.Value < global::NAudio.Wave.WaveInEvent.DeviceCount)
            {
                var capabilities = global::NAudio.Wave.WaveInEvent.GetCapabilities(selectedDeviceId.Value);
                return capabilities.ProductName;
            }
        }
        catch
        {
            // Device metadata is diagnostic only.
        }

        return selectedDeviceId is not >= 0 ? "windows-default-input" : $"device-{selectedDeviceId.Value}";
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Empty segment cleanup is best-effort.
        }
    }

    /// <summary>
    /// Every failure goes to the shared log under AudioCaptureFailure with its stage name; nothing
    /// is thrown to the caller.
    /// </summary>
    internal static void LogFailure(string stage, string message)
    {
        LiveSyncTestLog.Write(
            "AudioCaptureFailure",
            $"stage={stage} message={LiveSyncTestLog.Clean(message)}");
    }

    /// <summary>
    /// Marks the service disposed before stopping, so a later Start returns at once; repeat calls
    /// do nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        Stop();
    }

    /// <summary>
    /// Owns two unmanaged blocks: the audio data the driver fills and the WaveHeader the driver
    /// reads. Both stay at fixed addresses for the buffer's life, as the driver needs while it is
    /// queued.
    /// </summary>
    private sealed class AudioBuffer : IDisposable
    {
        public AudioBuffer(int size)
        {
            Data = Marshal.AllocHGlobal(size);
            HeaderPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHeader>());
        }

        public nint Data { get; }
        public nint HeaderPointer { get; }
        /// <summary>
        /// Managed staging copy of the header; it only reaches the driver when copied to
        /// HeaderPointer.
        /// </summary>
        public WaveHeader Header;

        public void Dispose()
        {
            if (Data != nint.Zero)
            {
                Marshal.FreeHGlobal(Data);
            }

            if (HeaderPointer != nint.Zero)
            {
                Marshal.FreeHGlobal(HeaderPointer);
            }
        }
    }

    /// <summary>
    /// One buffered frame of the pre-roll, keeping its length and speech flag so it can be written
    /// to a segment later.
    /// </summary>
    private sealed record PcmFrame(byte[] Data, long DurationMs, bool SpeechLike);

    /// <summary>
    /// Running totals for one health window; replaced with a new instance each time stats are
    /// written or capture starts.
    /// </summary>
    private sealed class AudioHealthAccumulator
    {
        public int Segments { get; set; }
        public int Silence { get; set; }
        public int Clipping { get; set; }
        public int LowVolume { get; set; }
        public double RmsSum { get; set; }
        public double PeakSum { get; set; }
    }

    /// <summary>
    /// Callback signature waveInOpen receives; the last two arguments carry the header pointer and
    /// a reserved value.
    /// </summary>
    private delegate void WaveInProc(nint handle, int message, nint instance, nint parameter1, nint parameter2);

    /// <summary>
    /// Sequential layout mirrors the native wave format structure that waveInOpen reads; cbSize is
    /// 0 because no extra format bytes follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormatEx
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    /// <summary>
    /// Sequential layout mirrors the native wave header; pointer-sized fields use nint and nuint so
    /// the size matches on 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nuint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nuint reserved;
    }

    /// <summary>
    /// Each import returns a winmm result code where 0 (MmSysErrNoError) means success; callers
    /// compare against it instead of relying on exceptions.
    /// </summary>
    private static class AudioNativeMethods
    {
        [DllImport("winmm.dll", SetLastError = true)]
        public static extern int waveInOpen(
            out nint waveInHandle,
            uint deviceId,
            ref WaveFormatEx format,
            WaveInProc callback,
            nint instance,
            uint flags);

        [DllImport("winmm.dll", SetLastError = true)]
        public static extern int waveInPrepareHeader(nint waveInHandle, nint waveHeader, int waveHeaderSize);

        [DllImport("winmm.dll", SetLastError = true)]
        public static extern int waveInUnprepareHeader(nint waveInHandle, nint waveHeader, int waveHeaderSize);

        [DllImport("winmm.dll", SetLastError = true)]
        public static extern int waveInAddBuffer(nint waveInHandle, nint waveHeader, int waveHeaderSize);

        [DllImport("winmm.dll", SetLastError = true)]
        public static extern int waveInStart(nint waveInHandle);

        [DllImport("winmm.dll", SetLastError = true)]
        public static extern int waveInReset(nint waveInHandle);

        [DllImport("winmm.dll", SetLastError = true)]
        public static extern int waveInClose(nint waveInHandle);
    }
}
