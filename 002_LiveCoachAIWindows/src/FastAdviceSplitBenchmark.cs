/*
 * Compares one combined advice generation run with a split into a main run and an auxiliary run.
 * Create derives the split token total, its difference from and ratio to the combined count, and
 * the split completion time from three per-run measurements. Unavailable builds a record with only
 * a reason and every measurement null. A second record holds a partial advice line.
 */
using System;

namespace LiveCoachAI.Windows;

internal sealed record FastAdviceSplitBenchmark(
    bool IsUsable,
    string Status,
    FastAdviceGenerationBenchmark? Combined,
    FastAdviceGenerationBenchmark? MainOnly,
    FastAdviceGenerationBenchmark? AuxiliaryOnly,
    long? MainVisibleMs,
    long? SplitParallelCompleteMs,
    int? CombinedTotalTokens,
    int? SplitTotalTokens,
    int? TokenDelta,
    double? TokenRatio)
{
    /// <summary>
    /// The reason becomes Status, and IsUsable is false.
    /// </summary>
    public static FastAdviceSplitBenchmark Unavailable(string reason) =>
        new(false, reason, null, null, null, null, null, null, null, null, null);

    public static FastAdviceSplitBenchmark Create(
        FastAdviceGenerationBenchmark combined,
        FastAdviceGenerationBenchmark main,
        FastAdviceGenerationBenchmark auxiliary)
    {
        // Status becomes "request_failed" if any of the three runs failed, but the measurements
        // that are present are still derived.
        var isUsable = combined.Success && main.Success && auxiliary.Success;
        // Both counts are needed for a split total. If either is null, the delta and ratio are
        // null too.
        var splitTokens = main.TotalTokens is not null && auxiliary.TotalTokens is not null
            ? main.TotalTokens.Value + auxiliary.TotalTokens.Value
            : (int?)null;
        int? delta = combined.TotalTokens is not null && splitTokens is not null
            ? splitTokens.Value - combined.TotalTokens.Value
            : null;
        // The zero check avoids dividing by nothing. For example, a split of 150 over a combined
        // 120 gives 1.25, rounded to three places.
        double? ratio = combined.TotalTokens is not null &&
                        combined.TotalTokens.Value > 0 &&
                        splitTokens is not null
            ? Math.Round(splitTokens.Value / (double)combined.TotalTokens.Value, 3)
            : null;
        // Takes the slower of the two split runs. For example, main at 800 ms and auxiliary at
        // 1200 ms give 1200.
        var splitParallelCompleteMs = main.CompletedMs is not null && auxiliary.CompletedMs is not null
            ? Math.Max(main.CompletedMs.Value, auxiliary.CompletedMs.Value)
            : (long?)null;

        return new FastAdviceSplitBenchmark(
            IsUsable: isUsable,
            Status: isUsable ? "success" : "request_failed",
            Combined: combined,
            MainOnly: main,
            AuxiliaryOnly: auxiliary,
            MainVisibleMs: main.CompletedMs,
            SplitParallelCompleteMs: splitParallelCompleteMs,
            CombinedTotalTokens: combined.TotalTokens,
            SplitTotalTokens: splitTokens,
            TokenDelta: delta,
            TokenRatio: ratio);
    }
}

internal sealed record FastCoachPartialAdvice(
    string TeleprompterLine,
    long LatencyMs,
    string ImmediateBenefit = "",
    string FollowUpDirection = "",
    string DeliveryCue = "",
    bool ExpectsDirections = true)
{
    // MainForm reads the partial under the names the host panel uses.
    public string MessageToHost => TeleprompterLine;
    public long FirstLineLatencyMs => LatencyMs;
    public string LiveRoomDiagnosis => ImmediateBenefit;
    public string WhyItMatters => FollowUpDirection;
}

internal sealed record FastAdviceGenerationBenchmark(bool Success, int? TotalTokens, long? CompletedMs);
