namespace AISongStudio.Local;

/// <summary>
/// Where the pipeline keeps its files and finds its engines. Relative paths resolve against the
/// app root (see <see cref="AppPaths.Resolve"/>).
/// </summary>
public sealed class AppSettings
{
    public string DataDirectory { get; set; } = "data";
    public string PreviewOutputDirectory { get; set; } = Path.Combine("data", "previews");
    public string SeparatorModelDirectory { get; set; } = Path.Combine("models", "separator");
    public string FfmpegPath { get; set; } = "";
    public string SeparatorExecutable { get; set; } = "";
    /// <summary>Optional: when set, it is passed to SeparatorExecutable ahead of the input path.</summary>
    public string SeparatorScript { get; set; } = "";
    public string RvcExecutable { get; set; } = "";
    public string RvcScript { get; set; } = "";
    public string RvcWorkingDirectory { get; set; } = "";
}
