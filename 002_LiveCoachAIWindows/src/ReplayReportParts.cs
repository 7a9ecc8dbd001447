using System.Text.Json.Serialization;

namespace LiveCoachAI.Windows;

/// <summary>What a replay report concludes beyond its counted facts, one sentence per item.</summary>
internal sealed record ReplayInference(
    [property: JsonPropertyName("items")] IReadOnlyList<string> Items);

/// <summary>What the replayed data was too thin to show, one sentence per item.</summary>
internal sealed record ReplayInsufficient(
    [property: JsonPropertyName("items")] IReadOnlyList<string> Items);

/// <summary>The live session an AI replay was taken from.</summary>
internal sealed record LiveContext(string LiveSessionId, string LiveTitle, string LiveStatus);
