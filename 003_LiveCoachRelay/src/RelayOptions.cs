/*
 * Builds the relay's settings from command-line arguments. Each setting falls back first to an
 * environment variable and then to a built-in default.
 */
namespace LiveCoachRelay;

internal sealed record RelayOptions(
    string Prefix,
    string PublicBaseUrl,
    string Key,
    string StatePath,
    string AnchorRoot)
{
    public static RelayOptions From(string[] args)
    {
        var prefix = GetArg(args, "--prefix")
            ?? Environment.GetEnvironmentVariable("LIVECOACH_RELAY_PREFIX")
            ?? "http://localhost:8787/";
        if (!prefix.EndsWith("/", StringComparison.Ordinal))
        {
            prefix += "/";
        }

        var publicBaseUrl = GetArg(args, "--public-url")
            ?? Environment.GetEnvironmentVariable("LIVECOACH_RELAY_PUBLIC_URL")
            ?? prefix.Replace("http://localhost", "http://127.0.0.1", StringComparison.OrdinalIgnoreCase).TrimEnd('/');
        var key = GetArg(args, "--key")
            ?? Environment.GetEnvironmentVariable("LIVECOACH_RELAY_KEY")
            ?? "";
        var statePath = GetArg(args, "--state")
            ?? Environment.GetEnvironmentVariable("LIVECOACH_RELAY_STATE")
            ?? Path.Combine(AppContext.BaseDirectory, "relay-state.json");
        var anchorRoot = GetArg(args, "--anchors-root")
            ?? Environment.GetEnvironmentVariable("LIVECOACH_ANCHORS_ROOT")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveCoachAI", "anchors");

        return new RelayOptions(prefix, publicBaseUrl, key, statePath, anchorRoot);
    }

    private static string? GetArg(string[] args, string name)
    {
        var prefix = name + "=";
        // Arguments take the form name=value, and names match case-insensitively. The first match
        // wins, and "--key=" yields an empty string rather than null, so no fallback applies.
        var match = args.FirstOrDefault(arg => arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return match is null ? null : match[prefix.Length..];
    }
}
