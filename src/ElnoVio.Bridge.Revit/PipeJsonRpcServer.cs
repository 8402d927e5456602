/*
 * Runs a named-pipe JSON-RPC server on a background task and serves one client connection at a
 * time. Each non-empty line read from the pipe is parsed as a JSON request, dispatched by its
 * "type" field, and answered with exactly one JSON line, in request order. Handshake and ping are
 * answered directly, and every other type is handed to RevitActions.ExecuteAsync and awaited.
 * Start must be called before Dispose has anything to stop, and Dispose cancels the shared token
 * and then connects once to the pipe itself.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace ElnoVio.Bridge.Revit;

/// <summary>
/// Bridge-side named-pipe server speaking newline-delimited JSON-RPC to the
/// SolbeLix Network Agent. Each request may contain <c>type</c>, <c>action</c>,
/// and <c>payloadJson</c>. <see cref="RevitActions.ExecuteAsync"/> marshals all
/// Revit API work onto the UI thread via <see cref="RevitApiQueue"/>, so the pipe
/// loop itself never touches the Revit API directly.
/// </summary>
public sealed class PipeJsonRpcServer : IDisposable
{
    /// <summary>
    /// Requests are read case-insensitively, and responses are written with camelCase property
    /// names such as id, success and resultJson.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _pipeName;
    private readonly RevitActions _actions;
    /// <summary>
    /// Both stay null until Start runs; Dispose only cancels and disposes the source, and the loop
    /// task is never awaited.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public PipeJsonRpcServer(string pipeName, RevitActions actions)
    {
        _pipeName = pipeName;
        _actions = actions;
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        // The accept loop runs on the thread pool, so Start returns at once; calling Start twice
        // leaves the first token source unreferenced and unstopped.
        _loop = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A single allowed instance means only one client can connect at a time. `await
                // using` disposes the stream when the connection ends, before the next iteration
                // creates a fresh instance for the next client.
                await using var server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                await ServeConnectionAsync(server, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Any failure other than cancellation, for example the pipe name already being in
                // use, waits 500 ms and retries, so the loop never spins hot. A cancellation
                // during that wait ends the loop.
                try
                {
                    await Task.Delay(500, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private async Task ServeConnectionAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // Encoding without a BOM keeps the first response line from starting with BOM bytes, which
        // a line-based JSON parser on the other end would reject.
        var reader = new StreamReader(server, new UTF8Encoding(false));
        var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

        // Requests on one connection are handled strictly one after another, since the next line
        // is read only after the previous response has been written.
        while (server.IsConnected && !ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            // A null line means the client closed its end, so this connection is finished and the
            // accept loop creates a new pipe instance.
            if (line is null) break;
            // Blank lines are skipped and get no response.
            if (line.Length == 0) continue;

            var response = await HandleRequestAsync(line).ConfigureAwait(false);
            await writer.WriteLineAsync(response).ConfigureAwait(false);
        }
    }

    private async Task<string> HandleRequestAsync(string line)
    {
        // Set before parsing so that an error response for a malformed line still carries an id
        // field, as an empty string.
        string id = string.Empty;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            id = GetString(root, "id") ?? string.Empty;
            // A request with no string "type" falls through to the default branch and runs the
            // action named in "action".
            var type = GetString(root, "type") ?? "execute";
            var action = GetString(root, "action");
            var payloadJson = GetString(root, "payloadJson") ?? "{}";

            switch (type)
            {
                case "handshake":
                    return Respond(new Response
                    {
                        Id = id,
                        Success = true,
                        HostName = "Revit",
                        Version = _actions.Version,
                        HostConnected = _actions.HasOpenDocument(),
                        SupportedActions = _actions.SupportedActions
                    });

                case "ping":
                    return Respond(new Response
                    {
                        Id = id,
                        Success = true,
                        Alive = true,
                        HostConnected = _actions.HasOpenDocument()
                    });

                case "shutdown":
                    return Respond(new Response { Id = id, Success = true });

                default:
                {
                    // An unknown or missing action throws NotSupportedException from ExecuteAsync
                    // itself, and the catch below turns it into UNSUPPORTED_ACTION. Errors raised
                    // during Revit work surface here through the awaited task.
                    var result = await _actions.ExecuteAsync(action, payloadJson).ConfigureAwait(false);
                    return Respond(new Response { Id = id, Success = true, ResultJson = result });
                }
            }
        }
        catch (NotSupportedException nex)
        {
            // Any NotSupportedException, not only the one for an unknown action, is reported with
            // this code.
            return Respond(new Response { Id = id, Success = false, Error = nex.Message, ErrorCode = "UNSUPPORTED_ACTION" });
        }
        catch (Exception ex)
        {
            // This catch covers everything else, including JsonException from an unparsable line
            // and exceptions from Revit work such as a missing document.
            return Respond(new Response { Id = id, Success = false, Error = ex.Message, ErrorCode = "EXECUTION_ERROR" });
        }
    }

    private static string Respond(Response r) => JsonSerializer.Serialize(r, JsonOpts);

    /// <summary>
    /// A property that is absent or is not a JSON string yields null. A number is not converted to
    /// text, so an id sent as 5 reads as null.
    /// </summary>
    private static string? GetString(JsonElement el, string prop)
        => el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public void Dispose()
    {
        // Cancelling first lets a pending WaitForConnectionAsync or ReadLineAsync end with
        // OperationCanceledException, which stops the loop.
        try { _cts?.Cancel(); } catch { }
        try
        {
            // A client connection with a 200 ms timeout gives a listening instance a connection to
            // complete. Failures, such as no listener being present, are ignored.
            using var poke = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
            poke.Connect(200);
        }
        catch { }
        try { _cts?.Dispose(); } catch { }
    }

    /// <summary>
    /// Properties that are not set serialize as JSON null, because JsonOpts sets no ignore
    /// condition.
    /// </summary>
    private sealed class Response
    {
        public string Id { get; set; } = string.Empty;
        public bool Success { get; set; }
        public string? ResultJson { get; set; }
        public string? Error { get; set; }
        public string? ErrorCode { get; set; }

        public string? HostName { get; set; }
        public string? Version { get; set; }
        public bool? HostConnected { get; set; }
        public bool? Alive { get; set; }
        public string[]? SupportedActions { get; set; }
    }
}
