/*
 * Decides when to cut a continuous stream of 16-bit little-endian PCM into segments. Each chunk is
 * reduced to an RMS level and a fraction of loud samples, and its duration is added to a running
 * segment length. A cut is signalled at 10 seconds regardless, or after at least 4 seconds once
 * speech has been seen and 650 ms of trailing quiet have accumulated. State accumulates across
 * calls until Reset, so the caller must reset after a cut or every later call reports a cut again.
 */
using System;

namespace LiveCoachAI.Windows;

/// <summary>
/// Conservative local speech segmenter.
/// </summary>
internal sealed class RealtimeAudioSegmentationPolicy
{
    internal const int MinimumSegmentDurationMs = 4000;
    internal const int MaximumSegmentDurationMs = 10000;
    internal const int NaturalPauseDurationMs = 650;

    private const double SpeechFrameRmsThreshold = 0.012;
    private const double SpeechActiveSampleThreshold = 0.015;
    private const double MinimumActiveSampleRatio = 0.10;

    private long segmentDurationMs;
    private long trailingQuietMs;
    private bool hasSpeechLikeFrame;

    public long SegmentDurationMs => segmentDurationMs;

    public void Reset()
    {
        segmentDurationMs = 0;
        trailingQuietMs = 0;
        hasSpeechLikeFrame = false;
    }

    public AudioSegmentationDecision ObservePcm(ReadOnlySpan<byte> pcm, int sampleRate)
    {
        // Samples are byte pairs; an odd trailing byte is ignored.
        var sampleCount = pcm.Length / 2;
        // Empty input or a non-positive rate changes no state.
        if (sampleCount <= 0 || sampleRate <= 0)
            return new AudioSegmentationDecision(false, "", false, segmentDurationMs, trailingQuietMs);

        double sum = 0;
        var active = 0;
        for (var i = 0; i + 1 < pcm.Length; i += 2)
        {
            // Little-endian signed sample: low byte first, high byte shifted up.
            var sample = (short)(pcm[i] | (pcm[i + 1] << 8));
            // Scaled to 0..1; -32768 maps to exactly 1.0.
            var normalized = Math.Abs(sample / 32768.0);
            sum += normalized * normalized;
            if (normalized >= SpeechActiveSampleThreshold) active++;
        }

        // 320 bytes at 16000 Hz is 160 samples, giving 10 ms; at least 1 ms is counted.
        var durationMs = Math.Max(1, (long)Math.Round(sampleCount * 1000.0 / sampleRate));
        var rms = Math.Sqrt(sum / sampleCount);
        var activeRatio = (double)active / sampleCount;
        return ObserveActivity(rms, activeRatio, durationMs);
    }

    internal AudioSegmentationDecision ObserveActivity(double rms, double activeSampleRatio, long durationMs)
    {
        durationMs = Math.Max(1, durationMs);
        segmentDurationMs += durationMs;
        // A chunk counts as speech only when both loudness and the share of active samples pass
        // their thresholds.
        var speechLike = rms >= SpeechFrameRmsThreshold && activeSampleRatio >= MinimumActiveSampleRatio;

        if (speechLike)
        {
            hasSpeechLikeFrame = true;
            trailingQuietMs = 0;
        }
        else
        {
            trailingQuietMs += durationMs;
        }

        // Checked first, so the maximum length wins even during speech.
        if (segmentDurationMs >= MaximumSegmentDurationMs)
            return new AudioSegmentationDecision(true, "max_duration", speechLike, segmentDurationMs, trailingQuietMs);
        // Example: speech seen, 4200 ms elapsed, 700 ms quiet gives a natural_pause cut.
        if (hasSpeechLikeFrame && segmentDurationMs >= MinimumSegmentDurationMs && trailingQuietMs >= NaturalPauseDurationMs)
            return new AudioSegmentationDecision(true, "natural_pause", speechLike, segmentDurationMs, trailingQuietMs);
        return new AudioSegmentationDecision(false, "", speechLike, segmentDurationMs, trailingQuietMs);
    }
}
