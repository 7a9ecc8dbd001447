/*
 * Maps free-form text that describes an anchor onto fixed catalogs of persona, stage and goal
 * labels. The persona and goal parsers use two passes: first, catalog labels found verbatim
 * anywhere in the text, in catalog order; then tokens split on ASCII and full-width separators,
 * each mapped through ordered keyword rules, with duplicates dropped. Personas keep at most one
 * result and goals at most two, so any verbatim hits win over keyword-mapped tokens. The Normalize
 * methods add defaults when nothing matches, and StageCode turns the normalized stage into a fixed
 * English code.
 */
namespace LiveCoachAI.Windows;

internal static class AnchorPersonaCatalog
{
    public static readonly string[] PersonaLabels =
    {
        "直球热烈",
        "甜酷反差",
        "嘴硬心软",
        "元气带动",
        "御姐掌场",
        "松弛搞笑",
        "温柔走心",
        "清冷回撩"
    };

    public static readonly string[] StageLabels = { "新手期", "成长期", "稳定期", "成熟期" };

    public static readonly string[] GoalLabels =
    {
        "少打扰高命中",
        "强化人设",
        "提升高价值弹幕",
        "经营高潜粉丝",
        "自然承接礼物",
        "PK站队上票",
        "提升留人",
        "控制节奏"
    };

    public static string NormalizePersonaSelection(string? value)
    {
        var selections = ParsePersonas(value);
        // With no match, such as null, blank or unrecognized text, the result is "温柔走心".
        return selections.FirstOrDefault() ?? "温柔走心";
    }

    public static IReadOnlyList<string> ParsePersonas(string? value)
    {
        var text = (value ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        var selections = new List<string>();
        // Priority follows catalog order, not the position in the text: text that contains both
        // "甜酷反差" and "直球热烈" yields "直球热烈" because it appears first in PersonaLabels.
        foreach (var persona in PersonaLabels)
        {
            if (ContainsPersona(text, persona))
            {
                selections.Add(persona);
            }
        }

        var tokens = text.Split(
            new[] { '、', ',', '，', '/', '|', ';', '；', ' ', '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var token in tokens)
        {
            var normalized = NormalizePersonaLabel(token);
            if (!string.IsNullOrWhiteSpace(normalized) && !selections.Contains(normalized, StringComparer.Ordinal))
            {
                selections.Add(normalized);
            }
        }

        // Only the first entry is kept, so a keyword-mapped token is returned only when no label
        // appeared verbatim.
        return selections.Take(1).ToArray();
    }

    public static string NormalizeStageLabel(string? value)
    {
        var text = (value ?? "").Trim();
        // The novice check runs first, so "不会播" gives "新手期" even though it also contains the
        // advanced keyword "会播". Empty or unmatched text falls through to "成长期".
        if (ContainsAny(text, new[] { "新手", "新人", "小白", "刚播", "不会播", "novice" }))
        {
            return "新手期";
        }

        if (ContainsAny(text, new[] { "成熟", "高阶", "头部", "老主播", "强主播", "会播", "advanced" }))
        {
            return "成熟期";
        }

        if (ContainsAny(text, new[] { "稳定", "固定粉", "稳定盘", "stable" }))
        {
            return "稳定期";
        }

        return "成长期";
    }

    /// <summary>
    /// Any input, including null, ends up as exactly one of four codes, because the stage is
    /// normalized first.
    /// </summary>
    public static string StageCode(string? value) =>
        NormalizeStageLabel(value) switch
        {
            "新手期" => "novice",
            "稳定期" => "stable",
            "成熟期" => "advanced",
            _ => "growth"
        };

    public static string NormalizeGoalSelection(string? value)
    {
        var selections = ParseGoals(value);
        // Joins with "、", which ParseGoals also splits on, so passing the output back in returns
        // the same labels.
        return selections.Count > 0 ? string.Join("、", selections) : "少打扰高命中";
    }

    public static IReadOnlyList<string> ParseGoals(string? value)
    {
        var text = (value ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        var selections = new List<string>();
        foreach (var goal in GoalLabels)
        {
            if (ContainsGoal(text, goal))
            {
                selections.Add(goal);
            }
        }

        var tokens = text.Split(
            new[] { '、', ',', '，', '/', '|', ';', '；', ' ', '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var token in tokens)
        {
            var normalized = NormalizeGoalLabel(token);
            if (!string.IsNullOrWhiteSpace(normalized) && !selections.Contains(normalized, StringComparer.Ordinal))
            {
                selections.Add(normalized);
            }
        }

        // At most two goals are kept, with verbatim label hits ahead of keyword-mapped tokens.
        return selections.Take(2).ToArray();
    }

    private static string NormalizePersonaLabel(string value)
    {
        var label = value.Trim();
        if (string.IsNullOrWhiteSpace(label))
        {
            return "";
        }

        if (PersonaLabels.Contains(label, StringComparer.Ordinal))
        {
            return label;
        }

        // Rules are checked in order and the first match wins: a token containing both "甜美" and
        // "温柔" maps to "甜酷反差".
        if (ContainsAny(label, new[] { "外冷内热", "甜妹", "甜美", "甜酷" }))
        {
            return "甜酷反差";
        }

        if (ContainsAny(label, new[] { "嘴硬", "傲娇", "护短" }))
        {
            return "嘴硬心软";
        }

        if (ContainsAny(label, new[] { "高冷", "清冷", "冷淡", "神秘", "疏离" }))
        {
            return "清冷回撩";
        }

        if (ContainsAny(label, new[] { "御姐", "掌控", "强势" }))
        {
            return "御姐掌场";
        }

        if (ContainsAny(label, new[] { "元气", "活力", "热情", "阳光" }))
        {
            return "元气带动";
        }

        if (ContainsAny(label, new[] { "俏皮", "有梗", "松弛", "搞笑", "抽象" }))
        {
            return "松弛搞笑";
        }

        if (ContainsAny(label, new[] { "温柔", "陪伴", "治愈", "共情", "知性", "故事" }))
        {
            return "温柔走心";
        }

        if (ContainsAny(label, new[] { "真诚", "直率", "直球", "大方", "爽朗" }))
        {
            return "直球热烈";
        }

        return "";
    }

    private static bool ContainsPersona(string text, string persona) =>
        text.Contains(persona, StringComparison.OrdinalIgnoreCase);

    private static string NormalizeGoalLabel(string value)
    {
        var label = value.Trim();
        if (string.IsNullOrWhiteSpace(label))
        {
            return "";
        }

        if (ContainsAny(label, new[] { "少打扰", "高命中", "关键节点", "低打扰" }))
        {
            return "少打扰高命中";
        }

        // Persona words such as "清冷" or "温柔" given as a goal count as the persona-strengthening
        // goal.
        if (ContainsAny(label, new[] { "人设", "标签", "记忆点", "清冷", "温柔", "反差", "嘴硬" }))
        {
            return "强化人设";
        }

        if (ContainsAny(label, new[] { "高价值弹幕", "弹幕质量", "评论质量", "互动质量", "问题" }))
        {
            return "提升高价值弹幕";
        }

        if (ContainsAny(label, new[] { "高潜", "潜力粉", "核心粉", "老粉", "榜单", "粉丝经营" }))
        {
            return "经营高潜粉丝";
        }

        if (ContainsAny(label, new[] { "礼物", "接礼", "收礼", "感谢", "承接", "转化" }))
        {
            return "自然承接礼物";
        }

        if (ContainsAny(label, new[] { "PK", "pk", "上票", "站队", "带队", "票数" }))
        {
            return "PK站队上票";
        }

        if (ContainsAny(label, new[] { "留人", "涨粉", "新人", "转粉", "在线", "热度" }))
        {
            return "提升留人";
        }

        if (ContainsAny(label, new[] { "节奏", "不断档", "控场", "稳场" }))
        {
            return "控制节奏";
        }

        return GoalLabels.Contains(label, StringComparer.Ordinal) ? label : "";
    }

    /// <summary>
    /// Besides the label itself, two longer phrasings are accepted for the fan-cultivation and PK
    /// goals.
    /// </summary>
    private static bool ContainsGoal(string text, string goal) =>
        text.Contains(goal, StringComparison.OrdinalIgnoreCase) ||
        (goal == "经营高潜粉丝" && text.Contains("识别并经营高潜粉丝", StringComparison.OrdinalIgnoreCase)) ||
        (goal == "PK站队上票" && text.Contains("PK 站队与上票节点", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matching is by substring and ignores case; blank text never matches.
    /// </summary>
    private static bool ContainsAny(string text, IReadOnlyList<string> needles) =>
        !string.IsNullOrWhiteSpace(text) && needles.Any(needle => text.Contains(needle, StringComparison.OrdinalIgnoreCase));
}
