/*
 * Turns an AdviceEvent into four short display fields and a labelled four-line panel text.
 * FromAdvice cleans and truncates each source field, and any field left blank falls back to the
 * matching value from Empty. FormatForMainPanel then joins the fields line by line.
 */
namespace LiveCoachAI.Windows;

internal static class CoachAdviceDisplayFormatter
{
    public static CoachAdviceDisplayFields FromAdvice(AdviceEvent adviceEvent)
    {
        var benefit = CleanShort(adviceEvent.Diagnosis, 42);
        var direction = CleanShort(adviceEvent.WhyItMatters, 54);
        var cue = CleanDeliveryCue(adviceEvent.NextMove);
        // TeleprompterLine is used when it has content; otherwise the plain Advice text is used.
        var line = CleanAdvice(string.IsNullOrWhiteSpace(adviceEvent.TeleprompterLine) ? adviceEvent.Advice : adviceEvent.TeleprompterLine);
        return new CoachAdviceDisplayFields(
            string.IsNullOrWhiteSpace(benefit) ? Empty.ImmediateBenefit : benefit,
            string.IsNullOrWhiteSpace(direction) ? Empty.FollowUpDirection : direction,
            string.IsNullOrWhiteSpace(cue) ? Empty.DeliveryCue : cue,
            string.IsNullOrWhiteSpace(line) ? Empty.AiAdvice : line);
    }

    public static string FormatForMainPanel(AdviceEvent adviceEvent)
    {
        var fields = FromAdvice(adviceEvent);
        return string.Join(Environment.NewLine, new[]
        {
            $"当前直播间：{fields.ImmediateBenefit}",
            $"观众感受与可能收益：{fields.FollowUpDirection}",
            $"执行情绪：{fields.DeliveryCue}",
            $"现在最值得做：{fields.AiAdvice}"
        });
    }

    private static string CleanAdvice(string? value)
    {
        var line = (value ?? "").ReplaceLineEndings(" ").Trim();
        // Each slice length equals the length of the prefix it removes. Both prefixes are checked
        // in turn, so a line carrying both loses both.
        if (line.StartsWith("AI建议：", StringComparison.Ordinal)) line = line[5..].Trim();
        if (line.StartsWith("建议：", StringComparison.Ordinal)) line = line[3..].Trim();
        // A 100-character line keeps its first 90 characters, trailing spaces trimmed, followed by
        // "...".
        return line.Length > 90 ? line[..90].TrimEnd() + "..." : line;
    }

    private static string CleanShort(string? value, int maxLength)
    {
        var clean = (value ?? "").ReplaceLineEndings(" ").Trim();
        // Strips leading and trailing spaces and separators in both ASCII and full-width forms.
        clean = clean.Trim(' ', '：', ':', '，', ',', '。', '.');
        return clean.Length > maxLength ? clean[..maxLength].TrimEnd() + "..." : clean;
    }

    private static string CleanDeliveryCue(string? value)
    {
        var clean = CleanShort(value, 54);
        if (string.IsNullOrWhiteSpace(clean)) return "";
        // The words are removed after truncation to 54 characters. If removal leaves nothing,
        // FromAdvice substitutes the default cue.
        clean = clean.Replace("开口状态", "", StringComparison.Ordinal)
            .Replace("说法", "", StringComparison.Ordinal)
            .Replace("语气", "", StringComparison.Ordinal)
            .Replace("主播", "", StringComparison.Ordinal)
            .Trim(' ', '：', ':', '，', ',', '。', '.');
        return clean;
    }

    public static CoachAdviceDisplayFields Empty { get; } = new(
        "等一个值得接住的瞬间",
        "信号明确后，再决定往哪里带",
        "稳定克制35%｜保持距离",
        "欢迎开播。出现关键节点后，我会给你当前最值得做的一步。");
}
