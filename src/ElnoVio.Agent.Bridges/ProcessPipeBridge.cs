/*
 * Launches a bridge executable, connects to the pipe it serves, and exchanges length-delimited
 * protobuf messages with it. StartAsync must run first: it starts the process with a fresh pipe
 * name, connects, and does the handshake that fills the action list. ExecuteAsync holds a
 * semaphore across a request and all its progress updates, so requests never interleave on the
 * pipe. The blocking protobuf reads and writes run on the thread pool via Task.Run. StopAsync
 * closes the pipe first, then waits for the process and kills it if it does not exit.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using ElnoVio.Agent.Contracts;
using ElnoVio.Agent.Ipc;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

namespace ElnoVio.Agent.Bridges;

/// <summary>
/// Bridge to a bridge program the agent launches itself (TeklaShim): the program gets a pipe name on
/// its command line and serves it; the agent connects and speaks bridge.proto, length-delimited:
/// handshake first, then an ExecuteRequest per action answered by ProgressUpdate messages up to the
/// final one, whose ExecuteResponse holds the result or the error.
/// </summary>
public sealed class ProcessPipeBridge(BridgeInfo info, ILogger<ProcessPipeBridge> logger) : IBridge
{
    /// <summary>
    /// The launched program gets up to 15 seconds to start serving its pipe.
    /// </summary>
    private const int ConnectTimeoutMs = 15000;

    private readonly SemaphoreSlim _lock = new(1, 1);
    private Process? _process;
    private NamedPipeClientStream? _pipe;
    private IReadOnlyList<string> _actions = [];

    public string Key => info.Key;
    public string HostName => info.HostName;
    public string Version => info.Version;
    /// <summary>
    /// Both the process and the pipe must be alive; PingAsync reports only this, without any
    /// exchange on the pipe.
    /// </summary>
    public bool IsRunning => _process is { HasExited: false } && _pipe is { IsConnected: true };
    public IReadOnlyList<string> SupportedActions => _actions;

    public async Task StartAsync(CancellationToken ct = default)
    {
        // The name is "elnovio-", the key and 32 hex digits, with a new GUID per start so no
        // earlier pipe name is reused.
        var pipeName = $"elnovio-{Key}-{Guid.NewGuid():N}";
        // Trim removes the leading space when ExtraArgs is null or empty, and the working
        // directory is the executable's folder.
        _process = Process.Start(new ProcessStartInfo
        {
            FileName = info.ExecutablePath,
            Arguments = $"{info.ExtraArgs} --pipe {pipeName}".Trim(),
            WorkingDirectory = Path.GetDirectoryName(info.ExecutablePath) ?? "",
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException($"Bridge {Key}: could not start {info.ExecutablePath}");

        _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await _pipe.ConnectAsync(ConnectTimeoutMs, ct);

        var handshake = await Task.Run(() =>
        {
            // Sends the agent's assembly version, or an empty string when it has none, and flushes
            // before blocking on the reply.
            new HandshakeRequest { AgentVersion = typeof(ProcessPipeBridge).Assembly.GetName().Version?.ToString() ?? "" }.WriteDelimitedTo(_pipe);
            _pipe.Flush();
            return HandshakeResponse.Parser.ParseDelimitedFrom(_pipe);
        }, ct);
        _actions = handshake.SupportedActions.ToList();
        logger.LogInformation("Bridge {Key} started (pid {Pid}): {Host} {Version}, {Count} actions",
            Key, _process.Id, handshake.HostName, handshake.Version, _actions.Count);
    }

    public Task<bool> PingAsync(CancellationToken ct = default) => Task.FromResult(IsRunning);

    public async Task<JsonElement> ExecuteAsync(string action, JsonElement payload, IProgress<JobProgress>? progress = null, CancellationToken ct = default)
    {
        // Captured in a local so the cancel callback disposes the pipe this call uses, even if
        // StopAsync clears the field meanwhile.
        var pipe = _pipe ?? throw new InvalidOperationException($"Bridge {Key} is not started");
        await _lock.WaitAsync(ct);
        try
        {
            // A pending read cannot be abandoned, so cancelling closes the pipe (the program ends).
            using var closeOnCancel = ct.Register(() => pipe.Dispose());
            var final = await Task.Run(() =>
            {
                new ExecuteRequest
                {
                    // Each request gets a new GUID here, separate from the agent's job id.
                    JobId = Guid.NewGuid().ToString("N"),
                    Action = action,
                    PayloadJson = payload.ValueKind == JsonValueKind.Undefined ? "{}" : payload.GetRawText()
                }.WriteDelimitedTo(pipe);
                pipe.Flush();

                // Non-final updates are forwarded as progress; the loop ends only on a final
                // update or when a read throws.
                while (true)
                {
                    var update = ProgressUpdate.Parser.ParseDelimitedFrom(pipe);
                    // A final update without a result becomes a response whose Success is the
                    // protobuf default false, so it is thrown as "No final result".
                    if (update.IsFinal) return update.FinalResult ?? new ExecuteResponse { ErrorMessage = "No final result" };
                    progress?.Report(new JobProgress(update.Percent, update.Message));
                }
            });

            if (!final.Success)
                throw new InvalidOperationException($"{final.ErrorMessage} ({final.ErrorCode})");
            // An empty ResultJson yields a default (Undefined) element.
            return string.IsNullOrEmpty(final.ResultJson) ? default : JsonDocument.Parse(final.ResultJson).RootElement.Clone();
        }
        catch (Exception ex) when (ct.IsCancellationRequested && ex is not OperationCanceledException)
        {
            // Once cancellation was requested, whatever failure the disposed pipe causes is
            // rethrown as cancellation.
            throw new OperationCanceledException(ct);
        }
        finally { _lock.Release(); }
    }

    public Task StopAsync(CancellationToken ct = default)
    {
        // The pipe is closed before waiting; the process then has 3 seconds to exit before Kill,
        // and InvalidOperationException from a process already gone is ignored.
        _pipe?.Dispose();
        _pipe = null;
        if (_process is { } process)
        {
            try
            {
                if (!process.WaitForExit(3000)) process.Kill();
            }
            catch (InvalidOperationException) { /* already gone */ }
            process.Dispose();
            _process = null;
        }
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => new(StopAsync());
}
