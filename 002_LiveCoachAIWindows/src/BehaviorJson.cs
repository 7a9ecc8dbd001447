/*
 * Declares one immutable value that groups integer scores, text labels, tag and advice lists, a
 * confidence number and two raw JSON sections.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace LiveCoachAI.Windows;

/// <summary>
/// ViewerResponse and Evidence are typed as JsonElement, so they can hold any JSON shape without a
/// fixed type.
/// </summary>
internal sealed record BehaviorJson(
    int InteractionScore,
    int EnergyLevel,
    int ColdRisk,
    int FocusLevel,
    string StageActivity,
    JsonElement ViewerResponse,
    IReadOnlyList<string> BehaviorTags,
    IReadOnlyList<string> ExpressionTags,
    IReadOnlyList<string> PerformanceTags,
    IReadOnlyList<string> PresentationTags,
    string ScreenLayout,
    string LiveScene,
    string DialogueState,
    string LiveEffect,
    IReadOnlyList<string> Advice,
    double Confidence,
    JsonElement Evidence,
    IReadOnlyList<string> InsufficientData
    );
