/*
 * Checks the AI runtime defaults with the provider environment variables cleared. It prints a JSON
 * report of named pass/fail checks and returns 0 only when every check passes. It first snapshots
 * those variables and then clears them. Next it loads the config with DPAPI credentials disallowed
 * and switches on the vision flag to confirm it responds to an explicit true. The finally block
 * restores every saved variable.
 */
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal static class AiRuntimePolicyVerifier
{
    private static readonly string[] ProviderEnvironmentNames =
    {
        "DOUBAO_BASE_URL",
        "ARK_BASE_URL",
        "DOUBAO_MODEL",
        "ARK_MODEL",
        "DOUBAO_API_KEY",
        "ARK_API_KEY",
        "VOLCENGINE_API_KEY",
        "LIVECOACH_DISABLE_DPAPI_CREDENTIAL",
        "LIVECOACH_QWEN3_VL_ENABLED"
    };

    public static int Run()
    {
        // A null value records an unset variable, so the restore step unsets it again instead of
        // leaving an empty string.
        var previousEnvironment = ProviderEnvironmentNames.ToDictionary(
            name => name,
            Environment.GetEnvironmentVariable,
            StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var name in ProviderEnvironmentNames)
            {
                // Setting a variable to null removes it, so the load below sees none of the
                // caller's provider settings.
                Environment.SetEnvironmentVariable(name, null);
            }

            var config = DoubaoBehaviorConfig.Load(allowDpapiCredential: false);
            var qwenDefaultOff = !LocalVisionSemanticService.IsEnabledByEnvironment();
            // This must come after the default read above, or qwenDefaultOff would see the forced
            // value.
            Environment.SetEnvironmentVariable("LIVECOACH_QWEN3_VL_ENABLED", "true");
            var qwenAllowed = LocalVisionSemanticService.IsEnabledByEnvironment();
            // When nothing is stored, the DPAPI check below passes without comparing a model.
            var dpapiPresent = OfficialArkCredentialStore.TryLoadTurbo(out var dpapiConfig);

            var checks = new Dictionary<string, bool>(StringComparer.Ordinal)
            {
                ["turbo_is_single_default"] = string.Equals(
                    config.Model,
                    "doubao-seed-2-1-turbo-260628",
                    StringComparison.Ordinal),
                ["plaintext_files_do_not_make_config_usable"] = !config.IsUsable,
                ["qwen_default_is_off"] = qwenDefaultOff,
                ["qwen_requires_explicit_true"] = qwenAllowed,
                ["dpapi_model_is_turbo_when_present"] = !dpapiPresent || string.Equals(
                    dpapiConfig.Model,
                    "doubao-seed-2-1-turbo-260628",
                    StringComparison.Ordinal)
            };

            Console.WriteLine(JsonSerializer.Serialize(new
            {
                ok = checks.Values.All(value => value),
                checks,
                model = config.Model,
                plaintextUsable = config.IsUsable,
                dpapiPresent
            }));
            return checks.Values.All(value => value) ? 0 : 1;
        }
        finally
        {
            // The restore runs even if loading throws, so the process environment is left as it
            // was found.
            foreach (var (name, value) in previousEnvironment)
            {
                Environment.SetEnvironmentVariable(name, value);
            }
        }
    }
}
