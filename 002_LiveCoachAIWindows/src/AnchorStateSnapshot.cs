/*
 * Holds one assessed anchor state and renders it as a Chinese prompt summary; Confidence, Evidence
 * and Reason never enter the summary.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows;

internal sealed record AnchorStateSnapshot(
    string Energy,
    string EmotionDirection,
    string Tension,
    string CognitiveLoad,
    string ExpressionWillingness,
    string RecoveryNeed,
    double Confidence,
    bool HasHighConfidencePsychologicalSignal,
    IReadOnlyList<string> Evidence,
    string Reason)
{
    public string ToPromptSummary()
    {
        var summary = $"认知负荷{CognitiveLoad}，表达意愿{ExpressionWillingness}";
        // Cognitive load and expression willingness always appear; the other four states are added
        // only with a high-confidence signal, otherwise a note declines to conclude.
        if (!HasHighConfidencePsychologicalSignal)
        {
            return $"{summary}；其他心理状态证据不足，不下结论";
        }

        return $"{summary}，精力{Energy}，情绪{EmotionDirection}，紧张程度{Tension}，当前更需要{RecoveryNeed}";
    }
}
