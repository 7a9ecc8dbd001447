/*
 * Describes one observation sample serialized with System.Text.Json, with each JSON name pinned by
 * an attribute so the serializer's naming policy cannot rename it.
 */
using System.Text.Json.Serialization;

namespace LiveCoachAI.Windows;

/// <summary>
/// Counters and status are nullable so a sample may leave them unknown; record equality compares
/// Comments and Metadata by reference, not by contents.
/// </summary>
internal sealed record ObservationSignalFrame(
    [property: JsonPropertyName("timestampMs")] long TimestampMs,
    [property: JsonPropertyName("timeBucket")] long TimeBucket,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("sourceType")] string SourceType,
    [property: JsonPropertyName("viewerCount")] int? ViewerCount,
    [property: JsonPropertyName("commentCount")] int? CommentCount,
    [property: JsonPropertyName("comments")] IReadOnlyList<string> Comments,
    [property: JsonPropertyName("likeCount")] int? LikeCount,
    [property: JsonPropertyName("giftCount")] int? GiftCount,
    [property: JsonPropertyName("liveStatus")] string? LiveStatus,
    [property: JsonPropertyName("metadata")] Dictionary<string, string> Metadata);
