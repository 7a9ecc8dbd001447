/*
 * Maps one transcript window to one of five labels: not_speech, song_or_music, guest_speech,
 * anchor_speech or uncertain_speech. The two public overloads pass the same five fields, taken
 * from a record or from an AI input, into the internal Classify. That method tests the cases in a
 * fixed order, so an earlier label always wins over a later one. LooksLikeSongOrMusic is the music
 * test in that chain, and it can also be called on its own.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// 把准确转写窗口的出口归类。
/// 它只决定主播证据是否可信；不重复做说话人聚类。
/// </summary>
internal static class AudioContentKindClassifier
{
    /// <summary>
    /// These are matched as case-insensitive substrings, and a single hit makes the text music no
    /// matter what other words it contains.
    /// </summary>
    private static readonly string[] ExplicitMusicMarkers = ["🎼", "🎵", "🎶", "<|music|>", "<|bgm|>"];
    /// <summary>
    /// The count is of distinct markers present, not of how many times they occur.
    /// </summary>
    private static readonly string[] LyricMarkers =
    [
        "思念", "回忆", "眼泪", "离别", "盛夏", "落叶", "远方", "轮回", "梦里", "梦境",
        "心中", "月光", "星光", "风吹", "大雨", "飞鸟", "再见", "孤独", "遗忘", "爱你",
        "爱的人", "不舍", "下坠", "花开"
    ];
    /// <summary>
    /// A single hit from this list vetoes the lyric-based music verdict; several entries are one
    /// character, so one short particle is enough.
    /// </summary>
    private static readonly string[] ConversationMarkers =
    [
        "谢谢", "送的", "直播", "连麦", "评论", "礼物", "调试", "背景", "美颜",
        "我说", "你说", "刚才", "为什么", "怎么", "谁", "多少", "什么", "吗",
        "吧", "呀", "啊", "嗯", "对", "不是", "就是", "然后", "结果", "现在",
        "今天", "昨天", "前天", "拜拜", "可以", "不能", "没事", "知道", "开播"
    ];

    public static string Classify(AudioTranscriptRecord record)
    {
        return Classify(
            record.TranscriptText,
            record.TranscriptStatus,
            record.SpeakerRole,
            record.SpeakerRoleConfidence,
            record.VoiceprintSimilarity);
    }

    public static string Classify(AiAudioInput audio)
    {
        return Classify(
            audio.TranscriptText,
            audio.TranscriptStatus,
            audio.SpeakerRole,
            audio.SpeakerRoleConfidence,
            audio.VoiceprintSimilarity);
    }

    internal static string Classify(
        string text,
        string status,
        string role,
        double? roleConfidence,
        double? voiceprintSimilarity)
    {
        // Null text becomes empty and so ends as not_speech. Status is compared exactly and
        // case-sensitively, while roles ignore case.
        var clean = (text ?? "").ReplaceLineEndings(" ").Trim();
        if (!string.Equals(status, "Success", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(clean) ||
            string.Equals(role, "not_speech", StringComparison.OrdinalIgnoreCase))
        {
            return "not_speech";
        }

        // Music is tested before any role, so an anchor_like window with high scores is still
        // song_or_music if its text reads like lyrics.
        if (LooksLikeSongOrMusic(clean))
        {
            return "song_or_music";
        }

        // A guest label needs only role confidence of at least 0.55 and ignores the voiceprint.
        if (string.Equals(role, "other_voice_like", StringComparison.OrdinalIgnoreCase) &&
            roleConfidence.HasValue &&
            roleConfidence.Value >= 0.55)
        {
            return "guest_speech";
        }

        // An anchor label needs confidence of at least 0.72 and similarity of at least 0.91. For
        // example, confidence 0.80 with similarity 0.90, or with no similarity at all, falls
        // through to uncertain_speech.
        if (string.Equals(role, "anchor_like", StringComparison.OrdinalIgnoreCase) &&
            roleConfidence.HasValue &&
            roleConfidence.Value >= 0.72 &&
            voiceprintSimilarity.HasValue &&
            voiceprintSimilarity.Value >= 0.91)
        {
            return "anchor_speech";
        }

        return "uncertain_speech";
    }

    internal static bool LooksLikeSongOrMusic(string text)
    {
        // The text is normalized again here, so direct callers get the same treatment as the
        // Classify path.
        var clean = (text ?? "").ReplaceLineEndings(" ").Trim();
        if (ExplicitMusicMarkers.Any(marker =>
            clean.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        var lyricCount = LyricMarkers.Count(marker => clean.Contains(marker, StringComparison.Ordinal));
        var conversationCount = ConversationMarkers.Count(marker => clean.Contains(marker, StringComparison.Ordinal));
        var hasEmotion = clean.Contains("😊", StringComparison.Ordinal) ||
            clean.Contains("😔", StringComparison.Ordinal) ||
            clean.Contains("😭", StringComparison.Ordinal) ||
            clean.Contains("🥺", StringComparison.Ordinal);

        // Two lyric markers with no conversation marker gives true, and so does one lyric marker
        // plus one of the four emoji. Any conversation marker gives false unless an explicit music
        // marker already matched.
        return conversationCount == 0 && (lyricCount >= 2 || (lyricCount >= 1 && hasEmotion));
    }
}
