/*
 * Turns an AI song request payload into a lowercase hex SHA-256 digest that binds a ticket to that
 * request's fields. ComputeHash reads each field through small helpers that fall back to fixed
 * defaults when a field is missing or of the wrong JSON kind. It joins the results with newlines
 * in a fixed order and hashes the UTF-8 bytes. Paths are made absolute and uppercased first, so
 * different spellings of one path give one hash. Preview and full jobs differ in the operation
 * line and in whether the two timing fields contribute.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace AISongStudio.Local.Services;

/// <summary>
/// Computes the SHA-256 request hash over the request fields that a ticket is bound to.
/// start_offset and duration_seconds only take part for preview jobs.
/// </summary>
public static class AiSongTicketRequestBinding
{
    /// <summary>
    /// This is the first preimage line, so changing it changes every hash computed here.
    /// </summary>
    private const string ContractVersion = "livecoach-ai-song-request-v1";

    public static string ComputeHash(JsonElement payload, bool isPreview)
    {
        // Arrays, strings and other non-object kinds are rejected before any field is read.
        if (payload.ValueKind != JsonValueKind.Object) throw new ArgumentException("AI song payload must be an object.", nameof(payload));
        // A missing or non-object authorization leaves the default element, whose kind is
        // Undefined, so Flag yields false and Text yields empty for its fields.
        var authorization = payload.TryGetProperty("authorization", out var authValue) && authValue.ValueKind == JsonValueKind.Object
            ? authValue
            : default;
        // Because the operation name is in the preimage, preview and full requests with identical
        // fields hash differently.
        var operation = isPreview ? "start_preview_job" : "start_job";

        // Field order is part of the contract so the preimage is byte-identical.
        var preimage = string.Join('\n', new[]
        {
            ContractVersion,
            operation,
            CanonicalPath(payload, "song_path"),
            CanonicalPath(payload, "voice_model_path"),
            CanonicalPath(payload, "voice_index_path"),
            CanonicalPath(payload, "output_directory"),
            Text(payload, "quality_preset", "节省显存"),
            Integer(payload, "transpose", 0),
            Number(payload, "vocal_volume", 1.0),
            Number(payload, "instrumental_volume", 0.9),
            isPreview ? Number(payload, "start", 0.0) : "",
            isPreview ? Number(payload, "duration", 12.0) : "",
            Flag(authorization, "voice_model_authorized") ? "1" : "0",
            Flag(authorization, "song_rights_confirmed") ? "1" : "0",
            Text(authorization, "usage_scope"),
        });
        // Convert.ToHexString yields uppercase, so the result is lowercased to 64 lowercase hex
        // characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(preimage))).ToLowerInvariant();
    }

    // Paths are bound normalized (absolute + forward slashes, no trailing slash) and uppercased.
    private static string CanonicalPath(JsonElement root, string name)
    {
        var raw = Text(root, name);
        // GetFullPath throws on empty or whitespace input, so blank paths bind as an empty line
        // instead.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Relative paths resolve against the current directory. For example, on Windows
        // "C:\Music\Song\" becomes "C:/Music/Song" and then "C:/MUSIC/SONG", while "C:\" trims to
        // "C:".
        var normalized = System.IO.Path.GetFullPath(raw).Replace('\\', '/').TrimEnd('/');
        return normalized.ToUpperInvariant();
    }

    /// <summary>
    /// Non-string values count as absent, and trimming means surrounding spaces do not change the
    /// hash.
    /// </summary>
    private static string Text(JsonElement root, string name, string fallback = "")
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? fallback
            : fallback;

    /// <summary>
    /// Only a JSON true counts, so the string "true" or the number 1 gives false.
    /// </summary>
    private static bool Flag(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    // A missing or non-numeric value falls back to the contract default.
    private static string Integer(JsonElement root, string name, int fallback)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : fallback.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Round-trip format with the invariant culture keeps the text locale-independent. For example,
    /// a JSON 1 and the default 1.0 both print as "1", so they hash alike.
    /// </summary>
    private static string Number(JsonElement root, string name, double fallback)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            : fallback.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
}
