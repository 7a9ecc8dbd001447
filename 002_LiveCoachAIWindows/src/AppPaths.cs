namespace LiveCoachAI.Windows;

/// <summary>
/// The app root is the program's own folder: config.json, captures/, webview2-user-data/ and the
/// shipped ui/ files live there.
/// </summary>
internal static class AppPaths
{
    /// <summary>
    /// Trailing separators are dropped, so paths combined from here match the same file reached
    /// through AppContext.BaseDirectory.
    /// </summary>
    public static string ResolveAppRoot() =>
        AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>A file shipped beside the program, e.g. ("ui", "coach-shell.html").</summary>
    public static string ResolveContentPath(params string[] parts) =>
        Path.Combine(new[] { ResolveAppRoot() }.Concat(parts).ToArray());
}
