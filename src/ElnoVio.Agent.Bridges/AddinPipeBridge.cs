/*
 * Acts as a named-pipe client for an add-in. StartAsync connects, builds the line reader and
 * writer, and sends a handshake whose supportedActions become the action list. Ping, execute and
 * shutdown then all go through SendAsync. SendAsync lets only one request run at a time, pairs
 * each written line with the next line read, and throws for any reply whose success is not true.
 * StartAsync has to come first, because SendAsync throws while the pipe, reader or writer is null.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ElnoVio.Agent.Contracts;
using Microsoft.Extensions.Logging;

namespace ElnoVio.Agent.Bridges;

/// <summary>
/// Bridge to an add-in that serves a named pipe inside its host program (the Revit add-in): one JSON
/// object per line each way, requests carrying id, type (handshake, ping, execute, shutdown), action
/// and payloadJson; replies carrying success, resultJson or error.
/// </summary>
public sealed class AddinPipeBridge(BridgeInfo info, ILogger<AddinPipeBridge> logger) : IBridge
{
    /// <summary>
    /// ConnectAsync waits at most 5 seconds for the add-in's pipe server, then throws
    /// TimeoutException.
    /// </summary>
    private const int ConnectTimeoutMs = 5000;

    /// <summary>
    /// Replies are read in order and their id is never checked, so this one-slot lock is what keeps
    /// two callers from reading each other's replies.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private IReadOnlyList<string> _actions = [];

    public string Key => info.Key;
    public string HostName => info.HostName;
    public string Version => info.Version;
    /// <summary>
    /// Reflects only the pipe's connection state and sends nothing; StopAsync sets the pipe to
    /// null, which makes this false.
    /// </summary>
    public bool IsRunning => _pipe is { IsConnected: true };
    public IReadOnlyList<string> SupportedActions => _actions;

    public async Task StartAsync(CancellationToken ct = default)
    {
        // The null-forgiving pipe name relies on the factory building this bridge only when
        // ConnectPipeName is set.
        _pipe = new NamedPipeClientStream(".", info.ConnectPipeName!, PipeDirection.InOut, PipeOptions.Asynchronous);
        await _pipe.ConnectAsync(ConnectTimeoutMs, ct);
        // UTF-8 without a byte order mark, so the add-in's first line starts with the JSON itself;
        // AutoFlush sends each line at once, and NewLine is fixed to \n on every platform.
        _reader = new StreamReader(_pipe, new UTF8Encoding(false));
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

        var reply = await SendAsync("handshake", null, null, ct);
        // A missing or non-array supportedActions gives an empty list, and null entries become
        // empty strings.
        _actions = reply.TryGetProperty("supportedActions", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
            : [];
        logger.LogInformation("Bridge {Key} connected to pipe {Pipe}: {Count} actions", Key, info.ConnectPipeName, _actions.Count);
    }

    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        // A disconnected pipe returns false without a round trip, and an IOException such as the
        // host closing the pipe also gives false; a success-false reply, bad JSON or cancellation
        // still propagate.
        if (!IsRunning) return false;
        try
        {
            var reply = await SendAsync("ping", null, null, ct);
            // Alive must be the JSON literal true; a string "true" or a missing field counts as
            // not alive.
            return reply.TryGetProperty("alive", out var alive) && alive.ValueKind == JsonValueKind.True;
        }
        catch (IOException) { return false; }
    }

    public async Task<JsonElement> ExecuteAsync(string action, JsonElement payload, IProgress<JobProgress>? progress = null, CancellationToken ct = default)
    {
        // A default (Undefined) payload is sent as "{}"; the payload travels as a JSON string
        // inside the request, not as nested JSON.
        var reply = await SendAsync("execute", action, payload.ValueKind == JsonValueKind.Undefined ? "{}" : payload.GetRawText(), ct);
        var resultJson = reply.TryGetProperty("resultJson", out var r) ? r.GetString() : null;
        // A missing, null or empty resultJson yields a default (Undefined) element; otherwise the
        // string is parsed and the root cloned so it outlives the document.
        return string.IsNullOrEmpty(resultJson) ? default : JsonDocument.Parse(resultJson!).RootElement.Clone();
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (IsRunning)
        {
            // Shutdown is best effort: any failure is logged at debug level and the pipe is
            // disposed regardless.
            try { await SendAsync("shutdown", null, null, ct); }
            catch (Exception ex) { logger.LogDebug(ex, "Bridge {Key}: shutdown not acknowledged", Key); }
        }
        _pipe?.Dispose();
        _pipe = null;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>
    /// Sends one request and reads its reply; a reply with success false throws with the server's
    /// error. Cancelling closes the pipe, since a pending line read cannot be abandoned otherwise.
    /// </summary>
    private async Task<JsonElement> SendAsync(string type, string? action, string? payloadJson, CancellationToken ct)
    {
        if (_pipe is null || _writer is null || _reader is null)
            throw new InvalidOperationException($"Bridge {Key} is not connected");

        // WaitAsync honours ct, so a caller cancelled while queued throws without ever taking the
        // lock.
        await _lock.WaitAsync(ct);
        try
        {
            // Disposing the pipe makes the blocked ReadLineAsync fail with
            // ObjectDisposedException, which is mapped below to OperationCanceledException; the
            // pipe is not reopened here.
            using var closeOnCancel = ct.Register(() => _pipe?.Dispose());
            var id = Guid.NewGuid().ToString("N");
            // Each request gets a fresh id, and a null action or payloadJson is written as JSON
            // null under the lowercase names id, type, action, payloadJson.
            await _writer.WriteLineAsync(JsonSerializer.Serialize(new { id, type, action, payloadJson }));
            string? line;
            try { line = await _reader.ReadLineAsync(); }
            catch (ObjectDisposedException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
            // A null line means end of stream: the add-in has closed its end of the pipe.
            if (line is null) throw new IOException($"Bridge {Key}: pipe closed by the host");

            var reply = JsonDocument.Parse(line).RootElement.Clone();
            // A missing success field also counts as failure; with no error or errorCode the
            // message reads "Bridge request failed ()".
            if (!reply.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                var error = reply.TryGetProperty("error", out var e) ? e.GetString() : null;
                var code = reply.TryGetProperty("errorCode", out var c) ? c.GetString() : null;
                throw new InvalidOperationException($"{error ?? "Bridge request failed"} ({code})");
            }
            return reply;
        }
        finally { _lock.Release(); }
    }
}
