namespace GarneZo.Launcher.Core;

/// <summary>
/// One launcher per user.
///
/// A Win32 named mutex with the "Local\" prefix is scoped to the user session, and a
/// named event lets a second launch ask the running instance to show its window.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    public const string DefaultName = @"Local\GarneZo.Launcher";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;

    private RegisteredWaitHandle? _listener;
    private bool _owned;
    private bool _disposed;

    public SingleInstance(string name = DefaultName)
    {
        // Both handles derive from the same name, so a second process opens the same event that
        // this one listens on.
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Show");
        _mutex = new Mutex(initiallyOwned: false, name);
    }

    public bool Owned => _owned;

    /// <returns>True if this process is now the launcher instance; false if another one is running.</returns>
    public bool TryTake(TimeSpan wait)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_owned)
        {
            return true;
        }

        try
        {
            // The mutex belongs to the thread that took it. Release from another thread throws,
            // which Release swallows.
            _owned = _mutex.WaitOne(wait);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner exited while holding it. The mutex is ours now.
            _owned = true;
        }

        if (_owned)
        {
            // Clears any Set left from before we owned the mutex. With AutoReset, such a Set would
            // otherwise fire Listen at once.
            _show.Reset();
        }

        return _owned;
    }

    /// <summary>Ask the running instance to show its window. AutoReset: signals accumulate to exactly one show.</summary>
    public void SignalOther()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _show.Set();
    }

    /// <summary>Run <paramref name="onShowRequested"/> on a pool thread whenever a second launch signals us.</summary>
    public void Listen(Action onShowRequested)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Drops the previous registration so repeated Listen calls do not run two callbacks per
        // signal.
        _listener?.Unregister(null);
        _listener = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => onShowRequested(), null, Timeout.Infinite, false);
    }

    public void Release()
    {
        if (!_owned)
        {
            return;
        }

        // Cleared before releasing, so a release that throws is not retried.
        _owned = false;
        try
        {
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Not held by this thread; nothing to release.
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _listener?.Unregister(null);
        _listener = null;
        // Must run before the mutex handle is disposed below.
        Release();
        _disposed = true;
        _mutex.Dispose();
        _show.Dispose();
    }
}
