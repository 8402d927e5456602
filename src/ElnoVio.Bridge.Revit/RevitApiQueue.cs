using System.Collections.Concurrent;
using Autodesk.Revit.UI;

namespace ElnoVio.Bridge.Revit;

/// <summary>
/// Marshals work onto the Revit UI thread. External work is enqueued and an
/// <see cref="ExternalEvent"/> is raised; Revit invokes <see cref="Execute"/> in API
/// context where the queued delegate runs.
/// </summary>
public sealed class RevitApiQueue : IExternalEventHandler, IDisposable
{
    private readonly ExternalEvent _externalEvent;
    private readonly ConcurrentQueue<Action<UIApplication>> _work = new();

    public RevitApiQueue()
    {
        // ExternalEvent.Create needs a valid API context, so the queue is built during OnStartup.
        _externalEvent = ExternalEvent.Create(this);
    }

    public Task<T> RunAsync<T>(Func<UIApplication, T> func)
    {
        // Continuations run off the UI thread, so awaiting code does not resume inside Execute.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Enqueue(app =>
        {
            try { tcs.TrySetResult(func(app)); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        });
        _externalEvent.Raise();
        return tcs.Task;
    }

    /// <summary>Invoked by Revit on the UI thread. Drains all queued work.</summary>
    public void Execute(UIApplication app)
    {
        // Each item catches its own exception, so one failure does not stop the drain.
        while (_work.TryDequeue(out var item))
            item(app);
    }

    public string GetName() => "SolbeLix Revit Bridge";

    public void Dispose()
    {
        try { _externalEvent?.Dispose(); }
        catch { }
    }
}
