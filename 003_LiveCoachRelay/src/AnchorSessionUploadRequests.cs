/*
 * Immutable records carrying an anchor session upload: session and storage identifiers, video
 * totals, per-video details, and optional JSON documents kept as raw JsonElement values.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace LiveCoachRelay;

/// <summary>
/// Nullable JsonElement members may be absent, while ClientTime is always present but stays
/// unparsed JSON.
/// </summary>
internal sealed record AnchorSessionUploadRequest(
    string AnchorId,
    string AnchorName,
    string SessionId,
    string SessionRoot,
    int VideoCount,
    long VideoTotalBytes,
    IReadOnlyList<AnchorUploadedVideoInfo> Videos,
    string AnchorRoot,
    string SharedRoot,
    JsonElement? Profile,
    JsonElement? StyleCard,
    JsonElement? OperatingModel,
    JsonElement? SessionPlan,
    JsonElement? TriggerPolicy,
    JsonElement? ProfileDraft,
    JsonElement? UploadStatus,
    JsonElement ClientTime);

/// <summary>
/// One stored video, pairing its original name with the stored name and path.
/// </summary>
internal sealed record AnchorUploadedVideoInfo(
    string OriginalName,
    string StoredName,
    string StoredPath,
    long SizeBytes,
    string Sha256,
    string Extension);
