/*
 * Runs a loop that signs in, holds one SignalR hub connection at a time, and waits between failed
 * attempts. The one-slot semaphore _wake is the shared wake-up signal. Session changes release it,
 * and both the retry wait and the connected wait return on it, so sign-in and sign-out take effect
 * without waiting out a delay. Server commands become dispatcher jobs, each with a cancellation
 * source kept until its result is sent. Results, capability reports and status all leave through
 * one SendAsync that drops messages while disconnected. The latest capability report is kept and
 * resent on each new connection.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ElnoVio.Agent.Contracts;
using ElnoVio.Agent.Core;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElnoVio.Agent.Communication;

/// <summary>
/// Keeps the agent connected to the portal's agent hub over SignalR: signs in, connects with the
/// session cookies, runs the commands the server sends as jobs and reports job results, capability
/// changes and the agent's status back. Reconnects when the connection drops.
/// </summary>
public sealed class ServerConnectionService(
    AgentAuthService auth,
    CookieAuthenticator authenticator,
    JobDispatcher dispatcher,
    JobTracker tracker,
    CapabilityScannerService scanner,
    IOptions<AgentOptions> options,
    ILogger<ServerConnectionService> logger) : BackgroundService
{
    /// <summary>
    /// Pause after a failed sign-in or connection before the next attempt; a wake-up ends it early.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

    private readonly AgentOptions _options = options.Value;
    /// <summary>
    /// Starts empty and holds at most one signal, so several wake-ups before a wait count as one.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Maps a command id to its cancellation source; entries leave when the result is sent or the
    /// dispatch is rejected.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _commands = new();
    private HubConnection? _hub;
    /// <summary>
    /// Kept so it can be resent on a new connection and used to fill status messages.
    /// </summary>
    private AgentCapabilityReportDto? _lastReport;

    public bool IsConnected => _hub?.State == HubConnectionState.Connected;

    /// <summary>The connection's state as the tray and dashboard show it.</summary>
    public string ConnectionState { get; private set; } = "Starting";

    /// <summary>Subscribes before the services start, so the scanner's first report is not missed.</summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        dispatcher.OnJobCompleted += SendResultAsync;
        scanner.OnCapabilitiesChanged += SendCapabilitiesAsync;
        auth.SessionChanged += Wake;
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Cancellation during shutdown ends the loop; any other failure, including a failed
            // hub start, is logged and retried after the delay.
            try
            {
                // Signs in automatically only when the user has not signed out; after a user
                // sign-out, the loop waits for a sign-in made elsewhere.
                if (!auth.IsSignedIn && !auth.SignedOutByUser)
                {
                    ConnectionState = "Signing in";
                    await auth.SignInInteractiveAsync(stoppingToken);
                    _wake.Wait(0); // the attempt's own SessionChanged is no reason to retry at once
                }
                if (!auth.IsSignedIn)
                {
                    ConnectionState = auth.SignedOutByUser ? "Signed out" : "Sign-in failed";
                    // After a user sign-out the wait has no timeout and ends only on a wake-up or
                    // shutdown; a failed automatic sign-in retries after 10 seconds.
                    await WaitAsync(auth.SignedOutByUser ? Timeout.InfiniteTimeSpan : RetryDelay, stoppingToken);
                    continue;
                }

                // Returns when the hub closes for good or the session ends; the loop then decides
                // again whether to sign in or reconnect.
                await RunConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                ConnectionState = "Connection failed";
                logger.LogWarning(ex, "Server connection failed; retrying in {Delay}", RetryDelay);
                await WaitAsync(RetryDelay, stoppingToken);
            }
        }
    }

    /// <summary>Connects, then holds the connection until it closes for good or the user signs out.</summary>
    private async Task RunConnectionAsync(CancellationToken ct)
    {
        // Completed by the Closed event, which SignalR raises when the connection ends for good,
        // including after automatic reconnect gives up.
        var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The hub path is resolved against the server URL as a relative URI, and the cookie
        // container carries the session cookies from sign-in.
        var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(new Uri(_options.ServerUrl), _options.HubPath), o => o.Cookies = authenticator.CookieContainer)
            .WithAutomaticReconnect()
            .Build();
        hub.On<AgentCommandDto>("ExecuteCommand", OnCommandAsync);
        hub.On<string>("CancelCommand", CancelCommand);
        hub.Reconnecting += _ => { ConnectionState = "Reconnecting"; return Task.CompletedTask; };
        // After an automatic reconnect the status is sent again with the new connection id.
        hub.Reconnected += _ => { ConnectionState = "Connected"; return SendStatusAsync(); };
        hub.Closed += _ => { closed.TrySetResult(true); return Task.CompletedTask; };

        ConnectionState = "Connecting";
        await hub.StartAsync(ct);
        // _hub is set only after StartAsync succeeds, so SendAsync drops messages until the
        // connection is up.
        _hub = hub;
        ConnectionState = "Connected";
        logger.LogInformation("Connected to {Url}", _options.ServerUrl);
        await SendStatusAsync();
        // Resends the last capability report, which may have been dropped while disconnected.
        if (_lastReport is not null) await SendAsync("ReportCapabilities", _lastReport);

        // A wait left pending when the hub closes is cancelled, so it cannot take a later wake-up.
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Each wake-up rechecks the session: a sign-out makes IsSignedIn false and ends the
            // loop, closing the connection, while a wake-up with the session intact just waits
            // again.
            while (!closed.Task.IsCompleted && auth.IsSignedIn)
            {
                await Task.WhenAny(closed.Task, _wake.WaitAsync(waiting.Token));
                ct.ThrowIfCancellationRequested();
            }
        }
        finally
        {
            waiting.Cancel();
            // _hub is cleared before disposal, so sends made during teardown are dropped rather
            // than invoked on a closing hub.
            _hub = null;
            await hub.DisposeAsync();
            ConnectionState = "Disconnected";
            logger.LogInformation("Disconnected from {Url}", _options.ServerUrl);
        }
    }

    /// <summary>Runs a server command as a job; a rejected dispatch is reported failed at once.</summary>
    private async Task OnCommandAsync(AgentCommandDto command)
    {
        logger.LogInformation("Command {Id}: {Action} on {Bridge}", command.CommandId, command.Action, command.Bridge);
        // The bridge key is split at its last dash into host and version.
        var target = JobTarget.FromKey(command.Bridge);
        // Registered before dispatch so a CancelCommand arriving during dispatch finds it; a
        // repeated command id replaces the earlier source.
        var cancel = _commands[command.CommandId] = new CancellationTokenSource();
        try
        {
            // Invalid PayloadJson makes Parse throw inside the try, so it is reported back as a
            // failed result just like a rejected dispatch; the host CalculiX, compared
            // case-insensitively, selects the simulation workload and every other host is BIM.
            await dispatcher.DispatchAsync(new JobRequest
            {
                JobId = command.CommandId,
                Action = command.Action,
                Payload = JsonDocument.Parse(command.PayloadJson).RootElement.Clone(),
                TimeoutSeconds = command.TimeoutSeconds,
                Target = target,
                WorkloadType = target.Host.Equals("CalculiX", StringComparison.OrdinalIgnoreCase) ? WorkloadType.Simulation : WorkloadType.BIM
            }, cancel.Token);
        }
        catch (Exception ex)
        {
            _commands.TryRemove(command.CommandId, out _);
            logger.LogWarning("Command {Id} rejected: {Error}", command.CommandId, ex.Message);
            await SendAsync("ReportResult", new AgentResultDto { CommandId = command.CommandId, Action = command.Action, Error = ex.Message });
        }
    }

    /// <summary>Marks the job cancelled, then cancels its bridge call.</summary>
    private void CancelCommand(string commandId)
    {
        dispatcher.Cancel(commandId);
        if (_commands.TryGetValue(commandId, out var cancel)) cancel.Cancel();
    }

    private Task SendResultAsync(JobResult result)
    {
        _commands.TryRemove(result.JobId, out _);
        // Action comes from the tracker and is empty once the tracker no longer has the job; only
        // Completed counts as success, a cancelled job without an error reports "Cancelled", and
        // duration needs both timestamps, e.g. start at 10:00:00.000 and finish at 10:00:01.250
        // gives 1250, otherwise 0.
        return SendAsync("ReportResult", new AgentResultDto
        {
            CommandId = result.JobId,
            Action = tracker.Get(result.JobId)?.Request.Action ?? "",
            Success = result.Status == JobStatus.Completed,
            ResultJson = result.Data?.GetRawText(),
            Error = result.Error ?? (result.Status == JobStatus.Cancelled ? "Cancelled" : null),
            DurationMs = result.StartedAt is { } start && result.FinishedAt is { } end ? (long)(end - start).TotalMilliseconds : 0
        });
    }

    private Task SendCapabilitiesAsync(CapabilityReport report)
    {
        // Stored before sending, so a report produced while disconnected is sent on the next
        // connection; each bridge is named by the lowercase host-version key that JobTarget
        // builds.
        _lastReport = new AgentCapabilityReportDto
        {
            AgentId = report.AgentId,
            AgentVersion = report.AgentVersion,
            MachineName = report.MachineName,
            OperatingSystem = report.OperatingSystem,
            Bridges = report.Capabilities.Select(c => new BridgeCapabilityDto
            {
                Bridge = new JobTarget(c.Host, c.Version).Key,
                Version = c.Version,
                Available = c.Available,
                Actions = c.Actions.ToArray()
            }).ToList()
        };
        return SendAsync("ReportCapabilities", _lastReport);
    }

    private Task SendStatusAsync()
    {
        // The Tekla fields come from the first available bridge whose key starts with "tekla-";
        // TeklaModelOpen only says such a bridge exists.
        var tekla = _lastReport?.Bridges.FirstOrDefault(b => b.Bridge.StartsWith("tekla-", StringComparison.OrdinalIgnoreCase) && b.Available);
        return SendAsync("ReportStatus", new AgentStatusDto
        {
            IsConnected = true,
            SessionId = _hub?.ConnectionId ?? "",
            TeklaVersion = tekla?.Version ?? "",
            TeklaModelOpen = tekla != null,
            Capabilities = _lastReport
        });
    }

    /// <summary>Sends to the hub when connected; while disconnected the message is dropped and logged.</summary>
    private async Task SendAsync(string method, object message)
    {
        // Read once into a local so a concurrent disconnect cannot null it between the check and
        // the call; send failures are logged and never reach callers.
        var hub = _hub;
        if (hub?.State != HubConnectionState.Connected)
        {
            logger.LogDebug("Not connected; {Method} not sent", method);
            return;
        }
        try { await hub.InvokeAsync(method, message); }
        catch (Exception ex) { logger.LogWarning(ex, "Sending {Method} failed", method); }
    }

    private void Wake()
    {
        // Releasing a full semaphore throws SemaphoreFullException, meaning a wake-up is already
        // pending.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { /* already signalled */ }
    }

    private async Task WaitAsync(TimeSpan delay, CancellationToken ct)
    {
        // Returns on a wake-up, on timeout, or quietly on shutdown; whether a signal arrived is
        // not used.
        try { await _wake.WaitAsync(delay, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
}
