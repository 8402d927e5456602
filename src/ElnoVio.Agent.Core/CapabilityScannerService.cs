using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ElnoVio.Agent.Contracts;

namespace ElnoVio.Agent.Core;

/// <summary>
/// Background service that periodically scans connected bridges and reports
/// capabilities upstream to the portal. Detects new bridges coming online
/// or existing ones going offline.
/// </summary>
public sealed class CapabilityScannerService(
    BridgeManager bridges,
    AddinDeploymentService addinDeployment,
    IOptions<AgentOptions> options,
    ILogger<CapabilityScannerService> logger) : BackgroundService
{
    private readonly AgentOptions _options = options.Value;
    /// <summary>
    /// Initial count 0 and maximum 1: extra RequestScan calls while a scan is pending collapse into
    /// one wake-up.
    /// </summary>
    private readonly SemaphoreSlim _scanSignal = new(0, 1);
    private string? _lastSignature;
    private string? _launchedHost;

    /// <summary>
    /// Fired when the set of available capabilities changes (new bridge online or existing one lost).
    /// The host application subscribes to this to send capability reports upstream.
    /// </summary>
    public event Func<CapabilityReport, Task>? OnCapabilitiesChanged;

    /// <summary>
    /// Request an immediate scan cycle instead of waiting for the next interval. Called e.g. when
    /// a monitored host process is launched, so its bridge reconnects and the new capabilities
    /// get reported right away rather than after the regular interval tick.
    /// </summary>
    /// <param name="launchedHost">
    /// The host whose process just appeared (e.g. "Revit"). When supplied, that host's active
    /// bridges are respawned FIRST — before the add-in deployment and health check — so they
    /// reconnect and re-advertise capabilities without waiting for a manual agent restart.
    /// </param>
    public void RequestScan(string? launchedHost = null)
    {
        // Only the most recent launched host is kept; if two hosts launch before the loop runs,
        // the earlier one's bridges are not restarted by this path.
        if (launchedHost != null)
            Interlocked.Exchange(ref _launchedHost, launchedHost);

        // Release throws once the count is already 1; that just means a wake-up is queued.
        try { _scanSignal.Release(); }
        catch (SemaphoreFullException) { /* a scan is already pending */ }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Capability scanner starting (interval: {Seconds}s)", _options.CapabilityScanIntervalSeconds);

        // Any exception other than cancellation is logged and the loop continues, so one failed
        // cycle does not stop the scanner.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // If a host was just launched, respawn its bridges first so they reconnect and can
                // report capabilities. Runs before the add-in deployment and the health check.
                var launchedHost = Interlocked.Exchange(ref _launchedHost, null);
                // The host is taken and cleared atomically, so each request restarts its bridges
                // at most once.
                if (launchedHost != null)
                    await bridges.RestartHostBridgesAsync(launchedHost, stoppingToken);

                // (Re)deploy any add-in packages that arrived since the last scan.
                addinDeployment.DeployRevitAddins();

                // Refresh bridges: find newly installed software and start them
                await bridges.RefreshBridgesAsync(stoppingToken);

                // Check health of active bridges, restart any that failed
                await bridges.HealthCheckAsync(stoppingToken);

                var report = BuildReport();

                // Only fire event if capabilities changed — compare by host+version+availability
                var signature = Signature(report);
                // The first scan always reports because _lastSignature starts null.
                if (signature != _lastSignature)
                {
                    _lastSignature = signature;
                    logger.LogInformation("Capabilities changed: [{Caps}]",
                        string.Join(", ", report.Capabilities.Where(c => c.Available).Select(c => $"{c.Host} {c.Version}")));

                    // The handler is awaited inline, so a slow subscriber delays the next scan
                    // cycle.
                    if (OnCapabilitiesChanged is not null)
                        await OnCapabilitiesChanged(report);
                }

                logger.LogDebug("Capability scan complete: {Count} capabilities", report.Capabilities.Count);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Error during capability scan");
            }

            try
            {
                // Wait out the interval, but wake early when a host launch requests a scan.
                await _scanSignal.WaitAsync(TimeSpan.FromSeconds(_options.CapabilityScanIntervalSeconds), stoppingToken);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Order-independent fingerprint of a report's advertised capabilities.</summary>
    private static string Signature(CapabilityReport report) =>
        string.Join("|", report.Capabilities
            .OrderBy(c => c.Host, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Version, StringComparer.OrdinalIgnoreCase)
            .Select(c => $"{c.Host}-{c.Version}:{c.Available}:{string.Join(",", c.Actions)}"));

    private CapabilityReport BuildReport()
    {
        var agentId = _options.AgentId;
        // Falls back to the machine name when no AgentId is configured.
        if (string.IsNullOrEmpty(agentId))
            agentId = Environment.MachineName;

        return new CapabilityReport
        {
            AgentId = agentId,
            AgentVersion = typeof(CapabilityScannerService).Assembly.GetName().Version?.ToString() ?? "1.0.0",
            MachineName = Environment.MachineName,
            OperatingSystem = Environment.OSVersion.ToString(),
            Capabilities = bridges.GetCapabilities()
        };
    }
}
