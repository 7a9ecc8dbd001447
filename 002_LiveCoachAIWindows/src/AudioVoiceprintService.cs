namespace LiveCoachAI.Windows;

/// <summary>
/// Tells the host's voice from other voices within one live session. Speech from the dry
/// microphone (the host's own microphone) builds the session's host voiceprint, the mean of the
/// segments' <see cref="VoiceFeatureExtractor"/> vectors; every transcript is compared with it by
/// cosine similarity.
/// </summary>
internal sealed class AudioVoiceprintService
{
    private const double AnchorSimilarity = 0.91;
    /// <summary>Below this a dry-microphone voice is someone else at the host's microphone and is not enrolled.</summary>
    private const double DryMicrophoneOtherVoiceSimilarity = 0.85;
    private const int MaxSeconds = 10;

    private readonly string capturesRoot;
    private readonly object sync = new();
    private string liveSessionId = "";
    private double[]? voiceprintSum;
    private int voiceprintSegments;

    public AudioVoiceprintService(string capturesRoot)
    {
        this.capturesRoot = capturesRoot;
    }

    public static bool IsExplicitDryMicrophoneSource(string? source) =>
        string.Equals(source, AudioCaptureService.SourceName, StringComparison.OrdinalIgnoreCase);

    /// <summary>A new session (or another session id) starts a new host voiceprint.</summary>
    public void UpdateLiveSession(string liveSessionId, bool sessionChanged)
    {
        lock (sync)
        {
            if (string.IsNullOrWhiteSpace(liveSessionId))
            {
                return;
            }

            // The first id read keeps what the microphone enrolled before the page was read.
            if (!sessionChanged && (this.liveSessionId.Length == 0 || string.Equals(liveSessionId, this.liveSessionId, StringComparison.Ordinal)))
            {
                this.liveSessionId = liveSessionId;
                return;
            }

            LiveSyncTestLog.Write("VoiceprintSessionReset", $"from={LiveSyncTestLog.Clean(this.liveSessionId)} to={LiveSyncTestLog.Clean(liveSessionId)} segments={voiceprintSegments}");
            this.liveSessionId = liveSessionId;
            voiceprintSum = null;
            voiceprintSegments = 0;
        }
    }

    public AudioTranscriptRecord Observe(AudioTranscriptRecord record)
    {
        if (!string.Equals(record.TranscriptStatus, "Success", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(record.TranscriptText))
        {
            // A failed engine says nothing about the audio; an empty or gated result held no words.
            return string.Equals(record.TranscriptStatus, "Failed", StringComparison.Ordinal)
                ? Label(record, "unknown", null, null, "transcript_failed")
                : Label(record, "not_speech", 1, null, "no_transcribed_speech");
        }

        VoiceFeatureVector? features;
        try
        {
            features = VoiceFeatureExtractor.Extract(Path.Combine(capturesRoot, record.WavPath.Replace('/', Path.DirectorySeparatorChar)), MaxSeconds);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EndOfStreamException)
        {
            features = null;
        }

        lock (sync)
        {
            if (features is null || (voiceprintSum is not null && voiceprintSum.Length != features.Values.Length))
            {
                return Label(record, "unknown", null, null, "voice_features_unavailable");
            }

            double? similarity = voiceprintSum is null ? null : Math.Round(Cosine(features.Values, voiceprintSum), 4);
            if (IsExplicitDryMicrophoneSource(record.Source))
            {
                // The host's own microphone: its speech builds the voiceprint unless it clearly
                // is another voice next to the host.
                if (similarity < DryMicrophoneOtherVoiceSimilarity)
                {
                    return Label(record, "other_voice_like", Confidence(similarity!.Value), similarity, "dry_microphone_voice_differs_from_voiceprint");
                }

                Enroll(features.Values);
                return Label(record, "anchor_like", 0.9, similarity, similarity is null ? "dry_microphone_first_voiceprint_sample" : "dry_microphone_trusted_source");
            }

            if (similarity is null)
            {
                return Label(record, "unknown", null, null, "no_session_voiceprint");
            }

            return similarity >= AnchorSimilarity
                ? Label(record, "anchor_like", Confidence(similarity.Value), similarity, "matches_host_voiceprint")
                : Label(record, "other_voice_like", Confidence(similarity.Value), similarity, "differs_from_host_voiceprint");
        }
    }

    /// <summary>Grows with the distance from the 0.91 line: 0.5 on it, 0.9 at 0.1 away.</summary>
    private static double Confidence(double similarity) => Math.Round(Math.Min(1, 0.5 + Math.Abs(similarity - AnchorSimilarity) * 4), 4);

    private static AudioTranscriptRecord Label(AudioTranscriptRecord record, string role, double? confidence, double? similarity, string reason) =>
        record with { SpeakerRole = role, SpeakerRoleConfidence = confidence, VoiceprintSimilarity = similarity, SpeakerRoleReason = reason };

    private static double Cosine(double[] a, double[] b)
    {
        double dot = 0, normA = 0, normB = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }

        return normA <= 0 || normB <= 0 ? 0 : dot / Math.Sqrt(normA * normB);
    }

    private void Enroll(double[] values)
    {
        voiceprintSum ??= new double[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
            voiceprintSum[i] += values[i];
        }

        voiceprintSegments++;
    }
}
