/*
 * Turns audience ranking entries into scored signals that say how each viewer should be handled
 * commercially. BuildSignals takes the first `limit` items, works out for each whether the viewer
 * is online and whether the entry is a fresh gift, and passes that to BuildSignal. BuildSignal
 * combines a consumption band from ClassifyAudience with a priority score, a handling label and a
 * confidence value. Level strings map to fixed ten-level bands up to 60 and to power-of-ten bands
 * above that. Every method is static and keeps no state between calls.
 */
using System.Globalization;

namespace LiveCoachAI.Windows;

internal static class CommercialSignalClassifier
{
    /// <summary>
    /// A comment gift counts as fresh for 90 seconds after its timestamp.
    /// </summary>
    private const long FreshGiftMaxAgeMs = 90_000;

    public static CommercialAudienceSignal BuildSignal(
        AiCommercialRankInput item,
        bool isCurrentOnline,
        bool isRecentGift,
        bool mentionAllowed)
    {
        var band = ClassifyAudience(item);
        var maskedName = IsMaskedUserName(item.UserName);
        // A name containing any asterisk is never marked as mentionable, even when the caller
        // allows mentions.
        var safeMention = mentionAllowed && !maskedName;
        var score = GetPriorityScore(item, isCurrentOnline, isRecentGift);
        return new CommercialAudienceSignal(
            item.UserName,
            item.Level,
            band.LevelNumber,
            band.ConsumptionTier,
            band.SpendRangeYuan,
            band.SpendPowerScore,
            item.Value,
            item.Rank,
            item.Source,
            item.GiftName,
            item.Quantity,
            item.UnitPrice,
            item.TimestampMs,
            isCurrentOnline,
            isRecentGift,
            safeMention,
            score,
            GetSuggestedHandling(band, item, isCurrentOnline, isRecentGift, safeMention),
            GetConfidence(band, item, isRecentGift));
    }

    public static CommercialAudienceSignal[] BuildSignals(
        IEnumerable<AiCommercialRankInput> items,
        ISet<string> onlineNames,
        int limit,
        bool forceCurrentOnline = false,
        bool forceRecentGift = false,
        bool mentionAll = false,
        long? nowTimestampMs = null)
    {
        // Items past `limit` are dropped in input order before any signal is built. A mention is
        // allowed when mentionAll is set, the viewer is online or the entry is a recent gift.
        return items.Take(limit)
            .Select(item =>
            {
                var currentOnline = forceCurrentOnline || onlineNames.Contains(item.UserName);
                var recentGift = forceRecentGift || IsFreshCommentGift(item, nowTimestampMs);
                return BuildSignal(
                    item,
                    currentOnline,
                    isRecentGift: recentGift,
                    mentionAllowed: mentionAll || currentOnline || recentGift);
            })
            .ToArray();
    }

    /// <summary>
    /// This overload checks only the source prefix and ignores the entry's age.
    /// </summary>
    public static bool IsFreshCommentGift(AiCommercialRankInput item)
        => item.Source.StartsWith("comment_gift", StringComparison.OrdinalIgnoreCase);

    public static bool IsFreshCommentGift(
        AiCommercialRankInput item,
        long? nowTimestampMs,
        long maxAgeMs = FreshGiftMaxAgeMs)
    {
        if (!IsFreshCommentGift(item))
        {
            return false;
        }

        // Without a clock or a positive timestamp, the age cannot be measured, so the source
        // prefix alone decides.
        if (nowTimestampMs == null ||
            item.TimestampMs == null ||
            item.TimestampMs.Value <= 0)
        {
            return true;
        }

        var age = nowTimestampMs.Value - item.TimestampMs.Value;
        // A negative age means the timestamp is later than now, so the gift is not fresh. For
        // example, now 100000 and timestamp 20000 give an age of 80000, which is within 90000, so
        // the gift is fresh.
        return age >= 0 && age <= maxAgeMs;
    }

    public static CommercialConsumptionBand ClassifyLevel(string? level)
    {
        var parsedLevel = ParseLevel(level);
        if (parsedLevel is null)
        {
            return new CommercialConsumptionBand(null, "unknown", "unknown", 0);
        }

        var levelNumber = Math.Max(0, parsedLevel.Value);
        // The arms are tested in order, so the first bound that fits wins. For example, level 35
        // passes <= 30 and matches <= 40, which gives score 90.
        return levelNumber switch
        {
            <= 10 => new CommercialConsumptionBand(levelNumber, "lv0_10_0_100", "0-100", 10),
            <= 20 => new CommercialConsumptionBand(levelNumber, "lv11_20_101_1000", "101-1000", 25),
            <= 30 => new CommercialConsumptionBand(levelNumber, "lv21_30_1001_10000", "1001-10000", 55),
            <= 40 => new CommercialConsumptionBand(levelNumber, "lv31_40_10001_100000", "10001-100000", 90),
            <= 50 => new CommercialConsumptionBand(levelNumber, "lv41_50_100000_1000000", "100000-1000000", 130),
            <= 60 => new CommercialConsumptionBand(levelNumber, "lv51_60_1000000_10000000", "1000000-10000000", 180),
            _ => BuildExtendedBand(levelNumber)
        };
    }

    public static CommercialConsumptionBand ClassifyAudience(AiCommercialRankInput item)
        => ClassifyAudience(item.UserName, item.Level);

    public static CommercialConsumptionBand ClassifyAudience(string? userName, string? level)
    {
        var levelBand = ClassifyLevel(level);
        // A parsed level always takes precedence over the name check.
        if (levelBand.LevelNumber is not null)
        {
            return levelBand;
        }

        // Only an entry with no readable level and a name of three or more asterisks is treated as
        // level 47 with score 150.
        return IsHiddenHighLevelUserName(userName)
            ? new CommercialConsumptionBand(47, "hidden_lv47_plus", "hidden_47_plus", 150)
            : levelBand;
    }

    public static bool IsHiddenHighLevelUser(AiCommercialRankInput item)
        => IsHiddenHighLevelUserName(item.UserName);

    public static bool IsHiddenHighLevelUserName(string? userName)
    {
        var trimmed = (userName ?? "").Trim();
        // Both ASCII and full-width asterisks count, so "**" is not hidden but "***" is.
        return trimmed.Length >= 3 && trimmed.All(ch => ch is '*' or '＊');
    }

    public static bool IsMaskedUserName(string? userName)
    {
        var trimmed = (userName ?? "").Trim();
        return trimmed.Contains("*", StringComparison.Ordinal) ||
            trimmed.Contains("＊", StringComparison.Ordinal);
    }

    public static int GetPriorityScore(AiCommercialRankInput item, bool isCurrentOnline, bool isRecentGift)
    {
        var band = ClassifyAudience(item);
        // Worked example: Value 10 gives 20. Level 25 adds band score 55 and 25 for the level.
        // Online adds 200. A unit price of 100 adds min(150, 200) = 150. The total is 450.
        var score = Math.Max(0, item.Value) * 2 + band.SpendPowerScore;
        if (band.LevelNumber is not null)
        {
            // The level's own contribution is capped at 80.
            score += Math.Min(80, band.LevelNumber.Value);
        }

        if (isCurrentOnline)
        {
            score += 200;
        }

        if (isRecentGift)
        {
            score += 300;
        }

        if (item.UnitPrice is { } unitPrice && unitPrice > 0)
        {
            score += Math.Min(150, unitPrice * 2);
        }

        return score;
    }

    private static CommercialConsumptionBand BuildExtendedBand(int levelNumber)
    {
        // Levels 61-70 give exponent 1 (10,000,000-100,000,000 yuan, boost 280); integer division
        // keeps each ten-level tier on one exponent. Levels past 270 stay on the last tier whose
        // yuan range fits a decimal.
        var exponent = Math.Min(21, Math.Max(0, (levelNumber - 51) / 10));
        var minYuan = Pow10Range(1_000_000, exponent);
        var maxYuan = minYuan * 10;
        // The tier bounds come from the exponent, not the raw level. Level 75 gives exponent 2,
        // the range 100000000-1000000000, the label lv71_80 and a boost of 340.
        var tierStart = 51 + exponent * 10;
        var tierEnd = tierStart + 9;
        var scoreBoost = 220 + exponent * 60;
        return new CommercialConsumptionBand(
            levelNumber,
            $"lv{tierStart}_{tierEnd}_{FormatDecimal(minYuan)}_{FormatDecimal(maxYuan)}",
            $"{FormatDecimal(minYuan)}-{FormatDecimal(maxYuan)}",
            scoreBoost);
    }

    private static int? ParseLevel(string? level)
    {
        if (string.IsNullOrWhiteSpace(level))
        {
            return null;
        }

        // Only the first three digits anywhere in the string are kept. "Lv.25" becomes 25 and
        // "1234" becomes 123. A string with no digits fails TryParse and yields null.
        var digits = new string(level.Where(char.IsDigit).Take(3).ToArray());
        return int.TryParse(digits, out var parsed) ? parsed : null;
    }

    private static decimal Pow10Range(decimal seed, int exponent)
    {
        var value = seed;
        for (var i = 0; i < exponent; i++)
        {
            value *= 10;
        }

        return value;
    }

    /// <summary>
    /// Truncating and using the invariant culture keep the labels free of separators and decimals,
    /// whatever the machine's locale.
    /// </summary>
    private static string FormatDecimal(decimal value)
        => decimal.Truncate(value).ToString("0", CultureInfo.InvariantCulture);

    private static string GetSuggestedHandling(
        CommercialConsumptionBand band,
        AiCommercialRankInput item,
        bool isCurrentOnline,
        bool isRecentGift,
        bool mentionAllowed)
    {
        // A fresh gift is checked first, so it gets the thank-you label even when the name is
        // masked and cannot be mentioned.
        if (isRecentGift)
        {
            return "fresh_gift_thank_then_broaden";
        }

        if (!mentionAllowed)
        {
            return "background_only_do_not_name";
        }

        // Any recorded support value takes precedence over the spend-power tiers.
        if (item.Value > 0 && isCurrentOnline)
        {
            return "supporter_status_then_topic";
        }

        if (band.SpendPowerScore >= 90 && isCurrentOnline)
        {
            return "high_power_give_face_no_pressure";
        }

        if (band.SpendPowerScore >= 55 && isCurrentOnline)
        {
            return "mid_power_relationship_warmup";
        }

        return isCurrentOnline ? "light_interaction_no_commercial_push" : "background_only";
    }

    private static double GetConfidence(
        CommercialConsumptionBand band,
        AiCommercialRankInput item,
        bool isRecentGift)
    {
        // Confidence is highest when a fresh gift has both a priced unit and a positive value. It
        // then falls step by step as evidence drops away.
        if (isRecentGift && item.UnitPrice is > 0 && item.Value > 0)
        {
            return 0.92;
        }

        if (isRecentGift)
        {
            return 0.82;
        }

        if (item.Value > 0 && band.LevelNumber is not null)
        {
            return 0.86;
        }

        // With no value, an entry with no readable level gets 0.42 and one with a level gets 0.68.
        return item.Value > 0 ? 0.76 : band.LevelNumber is null ? 0.42 : 0.68;
    }
}
