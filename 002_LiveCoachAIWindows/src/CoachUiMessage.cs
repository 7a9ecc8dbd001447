using System.Text.Json.Serialization;

namespace LiveCoachAI.Windows;

/// <summary>
/// One message the coach page posts with window.chrome.webview.postMessage. The page writes
/// camelCase names; they are fixed here because one reader matches names case-sensitively and the
/// other does not.
/// </summary>
internal sealed class CoachUiMessage
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("command")] public string? Command { get; set; }
    [JsonPropertyName("commentIds")] public string[]? CommentIds { get; set; }
    [JsonPropertyName("anonymousIdentityKey")] public string? AnonymousIdentityKey { get; set; }
    [JsonPropertyName("previewRole")] public string? PreviewRole { get; set; }
    [JsonPropertyName("roleLabel")] public string? RoleLabel { get; set; }
    [JsonPropertyName("baseUrl")] public string? BaseUrl { get; set; }
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("apiKey")] public string? ApiKey { get; set; }
}
