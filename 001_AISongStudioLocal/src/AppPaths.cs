namespace AISongStudio.Local;

public static class AppPaths
{
    /// <summary>A relative path resolves against the running program's folder; an absolute one stays as it is.</summary>
    public static string Resolve(string path) =>
        Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path));
}
