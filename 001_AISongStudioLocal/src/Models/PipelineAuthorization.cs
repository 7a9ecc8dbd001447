/*
 * Immutable record of two authorization flags, a usage scope and an optional ticket, compared by
 * value.
 */
namespace AISongStudio.Local.Models;

public sealed record PipelineAuthorization(
    bool VoiceModelAuthorized,
    bool SongRightsConfirmed,
    string UsageScope,
    string EntitlementTicket = "");
