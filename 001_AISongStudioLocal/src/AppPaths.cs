namespace AISongStudio.Local;

public static class AppPaths
{
    /// <summary>The folder of the running program.</summary>
    public static string AppRoot => AppContext.BaseDirectory;

    /// <summary>A relative path resolves against the app root; an absolute one stays as it is.</summary>
    public static string Resolve(string path) =>
        Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(AppRoot, path));
}
