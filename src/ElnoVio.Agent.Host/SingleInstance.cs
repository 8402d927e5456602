namespace ElnoVio.Agent.Host;

/// <summary>
/// Ensures only one agent instance runs per user session and allows a newly
/// launched instance to activate the running one.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private const string MutexName = @"Local\SolbeLix.Agent.Instance";
    private const string SignalName = @"Local\SolbeLix.Agent.Activate";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _signal;
    private readonly CancellationTokenSource _cts = new();

    private SingleInstance(Mutex mutex, EventWaitHandle signal)
    {
        _mutex = mutex;
        _signal = signal;
    }

    /// <summary>
    /// Event raised when another instance signals activation.
    /// </summary>
    public event Action? Activated;

    /// <summary>
    /// Creates and checks the mutex.
    /// Returns false (with a null instance) if another instance is already running.
    /// </summary>
    public static bool TryAcquire(out SingleInstance? instance)
    {
        instance = null;
        // Initial ownership is requested, so when createdNew is true the mutex is owned by this
        // thread; Dispose must therefore release it from the same thread.
        var mutex = new Mutex(true, MutexName, out var createdNew);

        if (!createdNew)
        {
            // A second process never owns the mutex, so it only drops its handle.
            mutex.Dispose();
            return false;
        }

        // AutoReset lets each Set wake the listener exactly once; several signals before a wait
        // merge into a single activation.
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, SignalName);
        instance = new SingleInstance(mutex, signal);
        return true;
    }

    /// <summary>
    /// Signals the already-running instance. Used by the second instance before it exits.
    /// </summary>
    public static void SignalRunningInstance()
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(SignalName, out var signal))
            {
                using (signal)
                {
                    signal.Set();
                }
            }
        }
        catch (Exception)
        {
            // Ignore — the second instance is exiting anyway
        }
    }

    public void StartListening()
    {
        new Thread(() =>
        {
            var handles = new[] { _signal, _cts.Token.WaitHandle };

            while (!_cts.IsCancellationRequested)
            {
                int idx;
                // Dispose may close the handles before this wait; that ends the loop too.
                try { idx = WaitHandle.WaitAny(handles); }
                catch (ObjectDisposedException) { break; }
                // Index 1 is the cancellation handle, which is set by Dispose and ends the loop.
                if (idx != 0) break;

                // Handlers run on the listener thread, not the UI thread, so UI work must be
                // marshalled.
                Activated?.Invoke();
            }
        })
        {
            IsBackground = true,
            Name = "SingleInstanceListener"
        }.Start();
    }

    public void Dispose()
    {
        // Cancelling first wakes the listener so it stops before the signal handle is disposed.
        _cts.Cancel();

        try
        {
            // ReleaseMutex throws when called from a thread that does not own the mutex.
            _mutex.ReleaseMutex();
        }
        catch
        {
            // Ignore — we may not own the mutex
        }

        _mutex.Dispose();
        _signal.Dispose();
        _cts.Dispose();
    }
}
