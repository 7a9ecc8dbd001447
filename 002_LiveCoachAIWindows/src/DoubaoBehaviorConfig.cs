/*
 * Builds the endpoint, model and key settings for the behavior service. Load first returns a
 * stored credential from OfficialArkCredentialStore, unless the caller or an environment variable
 * turns that off. Otherwise it reads environment variables and any config.json files. In that
 * fallback path the config.json values only feed HasConfiguredValue, the model is the fixed
 * constant, and the key comes only from the environment.
 */
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal sealed class DoubaoBehaviorConfig {
    public string BaseUrl { get; init; } = "";
    public string Model { get; init; } = "";
    public string ApiKey { get; init; } = "";
    public bool HasConfiguredValue { get; init; }
    /// <summary>
    /// True only when all three values are non-blank. On Load's environment path the URL and model
    /// are never blank, so this effectively tracks whether a key was found.
    /// </summary>
    public bool IsUsable => !string.IsNullOrWhiteSpace(BaseUrl)
        && !string.IsNullOrWhiteSpace(Model)
        && !string.IsNullOrWhiteSpace(ApiKey);

    public static DoubaoBehaviorConfig Load(bool allowDpapiCredential = true) {
        bool disableDpapi = string.Equals(
            Environment.GetEnvironmentVariable("LIVECOACH_DISABLE_DPAPI_CREDENTIAL"),
            "true",
            StringComparison.OrdinalIgnoreCase);
        // The stored credential wins over every other source. Setting the variable to "true", in
        // any case, or passing false skips it.
        if (allowDpapiCredential && !disableDpapi &&
            OfficialArkCredentialStore.TryLoadTurbo(out DoubaoBehaviorConfig dpapiConfig)) {
            return dpapiConfig;
        }
        var env = ReadProcessEnvironment();
        var legacy = ReadLegacyConfig();
        // The raw values exist only to compute HasConfiguredValue. A legacy base_url or model
        // marks the config as configured but is not used as the effective value.
        string? baseUrlRaw = FirstValue(env, "DOUBAO_BASE_URL", "ARK_BASE_URL") ?? ConfigValue(legacy, "base_url");
        string baseUrl = FirstValue(env, "DOUBAO_BASE_URL", "ARK_BASE_URL") ?? "https://ark.cn-beijing.volces.com/api/v3";
        string? modelRaw = FirstValue(env, "DOUBAO_MODEL", "ARK_MODEL") ?? ConfigValue(legacy, "model");
        string model = "doubao-seed-2-1-turbo-260628";
        // Clean turns a missing key into "" and strips embedded whitespace and control characters.
        string apiKeyRaw = Clean(FirstValue(env, "DOUBAO_API_KEY", "ARK_API_KEY", "VOLCENGINE_API_KEY"));
        return new DoubaoBehaviorConfig {
            BaseUrl = baseUrl,
            Model = model,
            ApiKey = apiKeyRaw,
            HasConfiguredValue = !string.IsNullOrWhiteSpace(baseUrlRaw) ||
                !string.IsNullOrWhiteSpace(modelRaw) ||
                !string.IsNullOrWhiteSpace(apiKeyRaw) ||
                legacy.Count > 0
        };
    }

    private static Dictionary<string, string> ReadProcessEnvironment() {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in new[] {
            "DOUBAO_BASE_URL", "ARK_BASE_URL", "DOUBAO_MODEL", "ARK_MODEL",
            "DOUBAO_API_KEY", "ARK_API_KEY", "VOLCENGINE_API_KEY"
        }) {
            string? value = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(value)) {
                // Values are trimmed here, so the snapshot can differ from the live variable that
                // FirstValue checks first.
                result[name] = value.Trim();
            }
        }
        return result;
    }

    private static Dictionary<string, string> ReadLegacyConfig() {
        string appRoot = AppPaths.ResolveAppRoot();
        var candidates = new[] {
            Path.Combine(appRoot, "config.json"),
            Path.Combine(Environment.CurrentDirectory, "config.json"),
            Path.Combine(AppContext.BaseDirectory, "config.json")
        }.Distinct(StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string candidate in candidates) {
            if (!File.Exists(candidate)) continue;
            try {
                using var document = JsonDocument.Parse(File.ReadAllText(candidate));
                foreach (string name in new[] { "base_url", "model", "api_key" }) {
                    if (document.RootElement.TryGetProperty(name, out var value) &&
                        value.ValueKind == JsonValueKind.String &&
                        !string.IsNullOrWhiteSpace(value.GetString())) {
                        // Later candidates overwrite keys from earlier ones. A file that fails to
                        // parse keeps whatever earlier files already supplied.
                        result[name] = value.GetString()!;
                    }
                }
            } catch {
                // A malformed config file should not prevent falling back to defaults.
            }
        }
        return result;
    }

    private static string? FirstValue(
        IReadOnlyDictionary<string, string> environmentSnapshot,
        params string[] names) {
        // Names are tried in the order given. For each name the live process variable, untrimmed,
        // is checked before the snapshot, and the first non-blank hit is returned.
        foreach (string name in names) {
            string? processValue = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(processValue)) return processValue;
            if (environmentSnapshot.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)) {
                return value;
            }
        }
        return null;
    }

    private static string? ConfigValue(IReadOnlyDictionary<string, string> values, string name) {
        return values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    public static bool LooksLikeApiKeyResourceId(string? value) {
        // For example "  ApiKey-9" trims to "ApiKey-9" and matches case-insensitively, while null
        // becomes "" and yields false.
        string trimmed = value?.Trim() ?? "";
        return trimmed.StartsWith("apikey-", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("api-key-", StringComparison.OrdinalIgnoreCase);
    }

    internal static string Clean(string? value) {
        // Removes every whitespace and control character, not only the ends. For example " ab c\n"
        // becomes "abc".
        return string.IsNullOrWhiteSpace(value)
            ? ""
            : new string(value.Where(character => !char.IsControl(character) && !char.IsWhiteSpace(character))
                .ToArray());
    }

    private static void Upsert(List<string> lines, string key, string value) {
        // The match ignores leading whitespace and case, and only the first matching line is
        // replaced. For example ["  model=a"] with key "MODEL" and value "b" becomes ["MODEL=b"].
        int index = lines.FindIndex(line => line.TrimStart().StartsWith(
            key + "=",
            StringComparison.OrdinalIgnoreCase));
        string replacement = key + "=" + value;
        if (index >= 0) {
            lines[index] = replacement;
        } else {
            lines.Add(replacement);
        }
    }
}
