namespace LiveCoachAI.Windows.Tests;

/// <summary>
/// Each test gets a new temporary folder as its current directory, and the process clock set up as
/// Program.Main sets it up.
/// </summary>
public abstract class TempFolderTests : IDisposable
{
    protected readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "livecoach-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string previousDirectory = Environment.CurrentDirectory;

    protected TempFolderTests()
    {
        Environment.CurrentDirectory = root;
        TimeSyncRuntime.Initialize();
    }

    public virtual void Dispose()
    {
        Environment.CurrentDirectory = previousDirectory;
        Directory.Delete(root, true);
    }
}
