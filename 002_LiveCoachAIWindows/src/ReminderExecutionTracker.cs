/*
 * Tracks lines published to be spoken and checks later transcripts for whether the anchor actually
 * said them. Register adds entries, Observe scores each reliable transcript against unconfirmed
 * entries in a 30-second window and queues a signal for matches that carry a task id.
 * DrainConfirmedSignals hands those signals out once, and GetRecent labels the last five entries.
 * One lock guards all state, and each timestamped call first prunes entries older than ten
 * minutes.
 */
namespace LiveCoachAI.Windows;

internal sealed class ReminderExecutionTracker
{
    /// <summary>
    /// Entries published up to this many ms before a transcript can still be confirmed, and are
    /// labelled pending until it passes.
    /// </summary>
    private const long ConfirmationWindowMs = 30_000;
    private const long RetentionMs = 600_000;
    private readonly object sync = new();
    private readonly List<TrackedReminderExecution> entries = [];
    /// <summary>
    /// Filled by Observe only for entries with a non-blank task id, and emptied by
    /// DrainConfirmedSignals or Reset.
    /// </summary>
    private readonly Queue<ReminderExecutionSignal> confirmedSignals = new();

    public void Reset()
    {
        lock (sync)
        {
            entries.Clear();
            confirmedSignals.Clear();
        }
    }

    public void Register(
        string eventType,
        string spokenLine,
        long publishedAtMs,
        string relationshipTaskId = "",
        string targetName = "")
    {
        // A blank line has nothing to match and a non-positive time cannot be windowed, so both
        // are dropped silently.
        if (string.IsNullOrWhiteSpace(spokenLine) || publishedAtMs <= 0)
        {
            return;
        }

        lock (sync)
        {
            // The new entry's timestamp serves as the clock, so stale entries go before the size
            // cap is applied.
            Prune(publishedAtMs);
            entries.Add(new TrackedReminderExecution(
                eventType ?? "",
                spokenLine.Trim(),
                publishedAtMs,
                relationshipTaskId ?? "",
                targetName ?? ""));
            // Caps the list at 12 by removing the oldest insertions first; after a 13th Add, index
            // 0 is dropped.
            while (entries.Count > 12)
            {
                entries.RemoveAt(0);
            }
        }
    }

    public void Observe(AudioTranscriptRecord record)
    {
        if (!IsReliableAnchorTranscript(record))
        {
            return;
        }

        // Completion time is preferred as the clock with segment end as fallback; if both are zero
        // or negative the record is skipped.
        var now = record.CompletedTimestampMs > 0
            ? record.CompletedTimestampMs
            : record.SegmentEndTimestampMs;
        if (now <= 0)
        {
            return;
        }

        lock (sync)
        {
            Prune(now);
            // Qualifies if unconfirmed, published 0 to 30000 ms before now, and the segment ended
            // no earlier than 2000 ms before publication. Example: published 10000, now 25000,
            // segment end 9000 qualifies; segment end 7500 does not.
            foreach (var entry in entries.Where(item =>
                         !item.Confirmed &&
                         now - item.PublishedAtMs is >= 0 and <= ConfirmationWindowMs &&
                         record.SegmentEndTimestampMs >= item.PublishedAtMs - 2_000))
            {
                // Set even when the match fails, so ResolveState can tell unmatched anchor speech
                // from no reliable speech at all.
                entry.HadReliableAnchorSpeech = true;
                var similarity = Similarity(entry.SpokenLine, record.TranscriptText);
                entry.BestSimilarity = Math.Max(entry.BestSimilarity, similarity);
                // One transcript may confirm several entries; confirmed ones are excluded from
                // later calls.
                if (similarity >= 0.48)
                {
                    entry.Confirmed = true;
                    entry.ConfirmedAtMs = now;
                    if (!string.IsNullOrWhiteSpace(entry.RelationshipTaskId))
                    {
                        confirmedSignals.Enqueue(new ReminderExecutionSignal(
                            entry.RelationshipTaskId,
                            entry.TargetName,
                            entry.SpokenLine,
                            record.TranscriptText.Trim(),
                            now,
                            similarity));
                    }

                    LiveSyncTestLog.Write(
                        "AdviceExecutionConfirmed",
                        $"event={LiveSyncTestLog.Clean(entry.EventType)} similarity={similarity:0.000} " +
                        $"advice={LiveSyncTestLog.Clean(Trim(entry.SpokenLine, 80))} " +
                        $"transcript={LiveSyncTestLog.Clean(Trim(record.TranscriptText, 80))}");
                }
            }
        }
    }

    /// <summary>
    /// Returns a snapshot and clears the queue, so each signal is delivered once.
    /// </summary>
    public IReadOnlyList<ReminderExecutionSignal> DrainConfirmedSignals()
    {
        lock (sync)
        {
            if (confirmedSignals.Count == 0)
            {
                return Array.Empty<ReminderExecutionSignal>();
            }

            var items = confirmedSignals.ToArray();
            confirmedSignals.Clear();
            return items;
        }
    }

    public IReadOnlyList<RecentReminderReference> GetRecent(long now)
    {
        lock (sync)
        {
            Prune(now);
            // TakeLast keeps insertion order, so the oldest of the five comes first.
            return entries.TakeLast(5).Select(item => new RecentReminderReference(
                item.EventType,
                item.SpokenLine,
                ResolveState(item, now),
                item.PublishedAtMs)).ToArray();
        }
    }

    /// <summary>
    /// Order matters: confirmed wins, then pending inside the window, then after the window the
    /// label depends on whether reliable anchor speech was seen.
    /// </summary>
    private static string ResolveState(TrackedReminderExecution entry, long now)
    {
        if (entry.Confirmed) return "已自然执行";
        if (now - entry.PublishedAtMs <= ConfirmationWindowMs) return "等待确认";
        if (!entry.HadReliableAnchorSpeech) return "无法确认";
        return "未观察到执行，不要假设已经执行";
    }

    private void Prune(long now)
    {
        // Strict greater-than keeps an entry exactly 600000 ms old.
        entries.RemoveAll(item => now - item.PublishedAtMs > RetentionMs);
    }

    private static bool IsReliableAnchorTranscript(AudioTranscriptRecord record) =>
        string.Equals(record.TranscriptStatus, "Success", StringComparison.Ordinal)
        && string.Equals(record.SpeakerRole, "anchor_like", StringComparison.OrdinalIgnoreCase)
        && record.SpeakerRoleConfidence >= 0.72
        && record.VoiceprintSimilarity >= 0.91
        && !string.IsNullOrWhiteSpace(record.TranscriptText)
        && record.TranscriptText.Trim().Length >= 4;

    /// <summary>
    /// Scores 0 to 1 as the best of three measures on normalized text; either side under four
    /// characters gives 0, and one containing the other gives 1.
    /// </summary>
    private static double Similarity(string expected, string actual)
    {
        var normalizedExpected = Normalize(expected);
        var normalizedActual = Normalize(actual);
        if (normalizedExpected.Length < 4 || normalizedActual.Length < 4)
        {
            return 0;
        }
        if (normalizedExpected.Contains(normalizedActual, StringComparison.Ordinal) ||
            normalizedActual.Contains(normalizedExpected, StringComparison.Ordinal))
        {
            return 1;
        }

        var expectedBigrams = Bigrams(normalizedExpected);
        var actualBigrams = Bigrams(normalizedActual);
        var intersection = expectedBigrams.Intersect(
            actualBigrams,
            StringComparer.Ordinal).Count();
        // Dice coefficient over distinct bigrams. Example: "abcd" vs "abce" share ab and bc, so
        // 2*2/(3+3)=0.667, above the 0.48 threshold.
        var bigramScore = expectedBigrams.Count + actualBigrams.Count == 0
            ? 0
            : 2.0 * intersection / (expectedBigrams.Count + actualBigrams.Count);
        var expectedCharacters = normalizedExpected.ToHashSet();
        var actualCharacters = normalizedActual.ToHashSet();
        var characterIntersection = expectedCharacters.Intersect(actualCharacters).Count();
        // Character overlap is weighted by 0.72 below, so it alone reaches at most 0.72; in the
        // example 2*3/8=0.75 becomes 0.54.
        var characterScore = 2.0 * characterIntersection
            / Math.Max(1, expectedCharacters.Count + actualCharacters.Count);
        var longestCommonSubstring = LongestCommonSubstring(
            normalizedExpected,
            normalizedActual);
        // Runs under six characters count for nothing; a run of 8 gives 0.8, and 10 or more gives
        // 1.
        var substringScore = longestCommonSubstring >= 6
            ? Math.Min(1, longestCommonSubstring / 10.0)
            : 0;
        return Math.Max(substringScore, Math.Max(bigramScore, characterScore * 0.72));
    }

    private static HashSet<string> Bigrams(string value)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i + 1 < value.Length; i++)
        {
            result.Add(value.Substring(i, 2));
        }
        return result;
    }

    /// <summary>
    /// Dynamic programming keeping one previous row; each row starts at zero, so a mismatch ends a
    /// run. Cost grows with the product of the lengths.
    /// </summary>
    private static int LongestCommonSubstring(string left, string right)
    {
        var previous = new int[right.Length + 1];
        var best = 0;
        for (var row = 1; row <= left.Length; row++)
        {
            var current = new int[right.Length + 1];
            for (var column = 1; column <= right.Length; column++)
            {
                if (left[row - 1] != right[column - 1])
                {
                    continue;
                }
                current[column] = previous[column - 1] + 1;
                best = Math.Max(best, current[column]);
            }
            previous = current;
        }
        return best;
    }

    /// <summary>
    /// Only letters and digits are kept, lowercased invariantly, so punctuation, spacing and case
    /// don't affect matching.
    /// </summary>
    private static string Normalize(string value)
    {
        return new string((value ?? "")
            .Where(character => char.IsLetterOrDigit(character))
            .Select(char.ToLowerInvariant)
            .ToArray());
    }

    /// <summary>
    /// Flattens line endings to spaces and cuts to maxLength characters for log output.
    /// </summary>
    private static string Trim(string value, int maxLength)
    {
        var flattened = (value ?? "").ReplaceLineEndings(" ").Trim();
        return flattened.Length <= maxLength ? flattened : flattened[..maxLength];
    }

    private sealed class TrackedReminderExecution(
        string eventType,
        string spokenLine,
        long publishedAtMs,
        string relationshipTaskId,
        string targetName)
    {
        public string EventType { get; } = eventType;
        public string SpokenLine { get; } = spokenLine;
        public long PublishedAtMs { get; } = publishedAtMs;
        public string RelationshipTaskId { get; } = relationshipTaskId;
        public string TargetName { get; } = targetName;
        public bool HadReliableAnchorSpeech { get; set; }
        public bool Confirmed { get; set; }
        public long ConfirmedAtMs { get; set; }
        /// <summary>
        /// Highest score seen across qualifying transcripts, raised even by scores below the
        /// threshold.
        /// </summary>
        public double BestSimilarity { get; set; }
    }
}
