namespace LiveCoachAI.Windows;

internal sealed class LocalEngineSingleInstance : IDisposable
{
    private const string MutexName = @"Local\LiveCoachAI.AnchorLocalEngine";
    private readonly Mutex mutex;
    private readonly bool ownsMutex;

    private LocalEngineSingleInstance(Mutex mutex, bool ownsMutex)
    {
        this.mutex = mutex;
        this.ownsMutex = ownsMutex;
    }

    public static LocalEngineSingleInstance? TryAcquire(Action<string>? trace = null)
    {
        var candidate = new Mutex(false, MutexName);
        var ownsMutex = false;
        try
        {
            // Zero timeout polls once instead of blocking, so a second copy is turned away
            // immediately.
            ownsMutex = candidate.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the previous owner exited without releasing it; the wait
            // still grants ownership to this thread, so the engine proceeds as the single
            // instance.
            ownsMutex = true;
        }

        if (!ownsMutex)
        {
            trace?.Invoke("single_instance_rejected existing_anchor_local_engine=true");
            candidate.Dispose();
            return null;
        }

        trace?.Invoke("single_instance_acquired");
        return new LocalEngineSingleInstance(candidate, true);
    }

    public void Dispose()
    {
        if (ownsMutex)
        {
            try
            {
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }

        mutex.Dispose();
    }
}
