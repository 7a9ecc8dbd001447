/*
 * Two immutable records bundle per-viewer rank or gift data and per-segment audio transcript data;
 * only the rank record pins its System.Text.Json names to snake_case keys.
 */
using System.Text.Json.Serialization;

namespace LiveCoachAI.Windows;

/// <summary>
/// The first five values must be supplied, though Rank may still be null; the gift, timing, level
/// and spending details default to null when omitted.
/// </summary>
internal sealed record AiCommercialRankInput(
    [property: JsonPropertyName("user_name")] string UserName,
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("value")] int Value,
    [property: JsonPropertyName("rank")] int? Rank,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("gift_name")] string? GiftName = null,
    [property: JsonPropertyName("quantity")] int? Quantity = null,
    [property: JsonPropertyName("unit_price")] int? UnitPrice = null,
    [property: JsonPropertyName("timestamp_ms")] long? TimestampMs = null,
    [property: JsonPropertyName("level_number")] int? LevelNumber = null,
    [property: JsonPropertyName("consumption_tier")] string? ConsumptionTier = null,
    [property: JsonPropertyName("spend_range_yuan")] string? SpendRangeYuan = null,
    [property: JsonPropertyName("spend_power_score")] int? SpendPowerScore = null);

/// <summary>
/// Without JsonPropertyName attributes, any JSON names come from the serializer's own options;
/// timing, latency and confidence values are nullable, while the transcript strings are not.
/// </summary>
internal sealed record AiAudioInput(
    string SegmentId,
    string WavPath,
    long? StartTimestampMs,
    long? EndTimestampMs,
    long? DurationMs,
    AiAudioQuality Quality,
    string TranscriptStatus,
    string TranscriptLanguage,
    string TranscriptText,
    long? TranscriptLatencyMs,
    string TranscriptError,
    string TranscriptEngine,
    string SpeakerRole,
    double? SpeakerRoleConfidence,
    double? VoiceprintSimilarity,
    string SpeakerRoleReason);
