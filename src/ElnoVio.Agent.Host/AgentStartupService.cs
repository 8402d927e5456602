/*
 * Runs the agent's startup and shutdown work as a hosted service. On start it prunes old
 * workspaces, deploys Revit add-in manifests and initializes bridges, then logs a readiness
 * summary. Only the deployment step is wrapped in a catch, so its failures become warnings, while
 * exceptions from cleanup or bridge initialization reach the host. The summary reads bridge counts
 * and capabilities after InitializeAsync has completed.
 */
using ElnoVio.Agent.Core;
using ElnoVio.Agent.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ElnoVio.Agent.Host;

/// <summary>
/// Lifecycle service that manages the Agent's lifecycle.
/// Starts bridges, cleans up old workspaces, and logs readiness.
/// </summary>
public sealed class AgentStartupService : IHostedService
{
    private readonly BridgeManager _bridges;
    private readonly WorkspaceManager _workspaces;
    private readonly AddinDeploymentService _addinDeployment;
    private readonly ILogger<AgentStartupService> _logger;

    public AgentStartupService(
        BridgeManager bridges,
        WorkspaceManager workspaces,
        AddinDeploymentService addinDeployment,
        ILogger<AgentStartupService> logger)
    {
        _bridges = bridges;
        _workspaces = workspaces;
        _addinDeployment = addinDeployment;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        _logger.LogInformation("=== ElnoVio Desktop Agent Startup ===");

        // Cleanup old workspaces
        var cleaned = _workspaces.Cleanup();
        // Cleanup returns how many workspaces it removed, and a result of zero logs nothing.
        if (cleaned > 0)
        {
            _logger.LogInformation("Cleaned up {Count} old workspaces", cleaned);
        }

        // Install/update Revit add-in manifests in user AppData (fail-safe:
        // a deployment failure must not prevent the Agent from starting).
        try
        {
            var deployed = _addinDeployment.DeployRevitAddins();
            if (deployed > 0)
            {
                _logger.LogInformation(
                    "Installed/updated {Count} Revit add-in manifest(s)", deployed);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Revit add-in deployment failed (non-fatal)");
        }

        // Initialize all discovered bridges
        await _bridges.InitializeAsync(ct);

        // Only capabilities marked Available are listed, each as "Host Version". The counts
        // compare active with discovered bridges: 2/3 means three bridges were discovered and two
        // are active.
        var caps = _bridges.GetCapabilities();
        _logger.LogInformation("Agent ready. Bridges: {Active}/{Total}. Capabilities: [{Caps}]",
            _bridges.ActiveBridges.Count,
            _bridges.DiscoveredBridges.Count,
            string.Join(", ", caps.Where(c => c.Available).Select(c => $"{c.Host} {c.Version}")));
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _logger.LogInformation("Agent shutting down...");
        // Bridge disposal is awaited before the final message, so "Agent stopped." is logged only
        // after teardown has finished.
        await _bridges.DisposeAsync();
        _logger.LogInformation("Agent stopped.");
    }
}
