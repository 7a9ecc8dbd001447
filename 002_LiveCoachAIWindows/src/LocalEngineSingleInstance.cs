/*
 * Keeps one local engine running per session: a named mutex, plus on Unix an exclusive lock on the
 * first byte of a temp file. TryAcquire returns an owning instance or null, and disposing it
 * releases both so another process can acquire.
 */
namespace LiveCoachAI.Windows;

internal sealed class LocalEngineSingleInstance : IDisposable
{
    private const string MutexName = @"Local\LiveCoachAI.AnchorLocalEngine";
    private readonly Mutex mutex;
    private readonly bool ownsMutex;
    private readonly FileStream? lockFile;

    private LocalEngineSingleInstance(Mutex mutex, bool ownsMutex, FileStream? lockFile)
    {
        this.mutex = mutex;
        this.ownsMutex = ownsMutex;
        this.lockFile = lockFile;
    }

    public static LocalEngineSingleInstance? TryAcquire(Action<string>? trace = null)
    {
        var candidate = new Mutex(false, MutexName);
        var ownsMutex = false;
        try
        {
            // A zero timeout polls, so a second process is rejected at once instead of blocking.
            ownsMutex = candidate.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still passes ownership to this thread.
            ownsMutex = true;
        }

        // Mono's named mutex is seen only inside its own process; there a locked file keeps other
        // processes out as well.
        FileStream? lockFile = null;
        if (ownsMutex && Environment.OSVersion.Platform == PlatformID.Unix && !TryLockFile(out lockFile))
        {
            candidate.ReleaseMutex();
            ownsMutex = false;
        }

        if (!ownsMutex)
        {
            trace?.Invoke("single_instance_rejected existing_anchor_local_engine=true");
            candidate.Dispose();
            return null;
        }

        trace?.Invoke("single_instance_acquired");
        return new LocalEngineSingleInstance(candidate, true, lockFile);
    }

    private static bool TryLockFile(out FileStream? lockFile)
    {
        // Every process may open the file; only Lock excludes, throwing IOException while another
        // process holds the byte.
        lockFile = new FileStream(Path.Combine(Path.GetTempPath(), "LiveCoachAI.AnchorLocalEngine.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            lockFile.Lock(0, 1);
            return true;
        }
        catch (IOException)
        {
            lockFile.Dispose();
            lockFile = null;
            return false;
        }
    }

    public void Dispose()
    {
        if (ownsMutex)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when called from a thread that does not
                // own the mutex; swallowing it lets the handles still close.
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }

        mutex.Dispose();
        lockFile?.Dispose();
    }
}
