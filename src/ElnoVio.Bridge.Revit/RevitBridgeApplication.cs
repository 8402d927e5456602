/*
 * Creates the UI-thread work queue and the pipe server when Revit starts, and disposes them when
 * Revit shuts down. The pipe name includes the Revit version number, so each installed version
 * listens on its own pipe. Startup failures are only written to a per-day log file under the
 * user's local application data folder.
 */
using Autodesk.Revit.UI;

namespace ElnoVio.Bridge.Revit;

/// <summary>
/// Revit add-in entry point. Starts the bridge pipe server on Revit startup and
/// tears it down on shutdown.
/// </summary>
public sealed class RevitBridgeApplication : IExternalApplication
{
    private PipeJsonRpcServer? _server;
    private RevitApiQueue? _queue;

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            var version = application.ControlledApplication.VersionNumber;
            _queue = new RevitApiQueue();
            var actions = new RevitActions(version, _queue);
            // The version is part of the name, so a client must know which Revit version it is
            // talking to.
            var pipeName = $"elnovio-bridge-revit-{version}";
            _server = new PipeJsonRpcServer(pipeName, actions);
            _server.Start();
            Log($"SolbeLix Revit bridge started on pipe '{pipeName}' (Revit {version}).");
        }
        catch (Exception ex)
        {
            Log($"SolbeLix Revit bridge failed to start: {ex}");
        }

        // Succeeded is returned even when startup threw, so a bridge failure is only recorded in
        // the log.
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        // The server is stopped before the queue, so no new work is queued onto a disposed
        // external event.
        try { _server?.Dispose(); }
        catch { }
        try { _queue?.Dispose(); }
        catch { }
        return Result.Succeeded;
    }

    private static void Log(string message)
    {
        try
        {
            // Logging is best-effort; any I/O failure is swallowed so it cannot break startup or
            // shutdown.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElnoVio", "Agent", "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, $"bridge-revit-{DateTime.Now:yyyy-MM-dd}.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch { }
    }
}
