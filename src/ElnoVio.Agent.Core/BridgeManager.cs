using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ElnoVio.Agent.Bridges;
using ElnoVio.Agent.Detection;
using ElnoVio.Agent.Contracts;

namespace ElnoVio.Agent.Core;

/// <summary>
/// Manages the lifecycle of all discovered bridges.
/// Discovers bridges from the factory, then selectively starts only those whose host software is detected on this machine.
/// Dispatcher queries this to route jobs to the right bridge by target.
/// </summary>
public sealed class BridgeManager : IAsyncDisposable
{
    private readonly IBridgeFactory _factory;
    private readonly SoftwareDetectionService _detection;
    private readonly AgentOptions _options;
    private readonly ILogger<BridgeManager> _logger;
    private readonly ConcurrentDictionary<string, IBridge> _activeBridges = new();
    private readonly List<BridgeInfo> _discoveredBridges = new();

    public BridgeManager(
        IBridgeFactory factory,
        SoftwareDetectionService detection,
        IOptions<AgentOptions> options,
        ILogger<BridgeManager> logger)
    {
        _factory = factory;
        _detection = detection;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>All bridges discovered from loaded plugins (regardless of whether software is installed).</summary>
    public IReadOnlyList<BridgeInfo> DiscoveredBridges => _discoveredBridges;

    /// <summary>Currently active (connected) bridge instances.</summary>
    public IReadOnlyList<IBridge> ActiveBridges => [.. _activeBridges.Values];

    /// <summary>
    /// Initialize bridges: discover all from plugins, cross-reference with detected software,
    /// and only start bridges whose host software is actually installed on this machine.
    /// Called once during agent startup after detection completes.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Initializing bridge manager...");

        // Step 1: Discover all bridges from loaded plugin assemblies
        var discovered = _factory.DiscoverBridges();
        // Clearing first makes a repeated call rebuild the list instead of appending duplicates;
        // the list is read later by index and key lookups.
        _discoveredBridges.Clear();

        // Step 2: Get all detected software on this machine
        var detectedSoftware = _detection.DetectAll();

        // Step 3: For each discovered bridge, check if its host software is installed
        foreach (var bridge in discovered)
        {
            // A bridge counts as installed only when both host name and version match, ignoring
            // case; the same host at another version leaves the bridge unstarted.
            var match = detectedSoftware.FirstOrDefault(s =>
                s.Name.Equals(bridge.HostName, StringComparison.OrdinalIgnoreCase) &&
                s.Version.Equals(bridge.Version, StringComparison.OrdinalIgnoreCase));

            // BridgeInfo is a record, so "with" yields a copy; the factory's list is left
            // untouched and only the enriched copy is kept.
            var enriched = bridge with { SoftwareDetected = match != null };
            _discoveredBridges.Add(enriched);

            if (match != null)
            {
                _logger.LogInformation("Bridge {Key}: software detected at {Path}", bridge.Key, match.InstallPath);
            }
            else
            {
                _logger.LogDebug("Bridge {Key}: software NOT detected (bridge available but won't start)", bridge.Key);
            }
        }

        // Step 4: Start bridges — software-detected bridges and AlwaysStart instance hosts
        foreach (var bridge in _discoveredBridges.Where(b => b.SoftwareDetected || b.AlwaysStart))
        {
            await StartBridgeAsync(bridge, ct);
        }

        _logger.LogInformation(
            "Bridge manager ready: {Discovered} discovered, {Active} active",
            _discoveredBridges.Count, _activeBridges.Count);
    }

    /// <summary>
    /// Start a bridge that was discovered but not yet active.
    /// </summary>
    public async Task StartBridgeAsync(BridgeInfo info, CancellationToken ct = default)
    {
        // Makes a second start for the same key a no-op, which lets refresh, restart and startup
        // call this freely.
        if (_activeBridges.ContainsKey(info.Key))
        {
            _logger.LogDebug("Bridge {Key} is already active", info.Key);
            return;
        }

        IBridge? bridge = null;
        try
        {
            // The bridge is registered only after StartAsync returns, so a bridge that throws
            // while starting never becomes active and a later refresh or health check may try it
            // again.
            bridge = _factory.Create(info);
            await bridge.StartAsync(ct);
            _activeBridges[info.Key] = bridge;
            _logger.LogInformation("Bridge {Key} started successfully", info.Key);
        }
        catch (Exception ex)
        {
            // Start failures are logged and swallowed so one broken bridge cannot abort
            // initialization or a scan cycle; callers cannot tell from the return whether it
            // started.
            _logger.LogError(ex, "Failed to start bridge {Key}", info.Key);
            // A bridge that failed to start is disposed, so its resources are not kept.
            if (bridge is not null) await bridge.DisposeAsync();
        }
    }

    /// <summary>Stop a specific bridge.</summary>
    public async Task StopBridgeAsync(string key, CancellationToken ct = default)
    {
        if (_activeBridges.TryRemove(key, out var bridge))
        {
            await bridge.DisposeAsync();
            _logger.LogInformation("Bridge {Key} stopped", key);
        }
    }

    /// <summary>Get the active bridge for a specific target (null if not available).</summary>
    public IBridge? GetBridge(string key)
    {
        return _activeBridges.TryGetValue(key, out var bridge) ? bridge : null;
    }

    /// <summary>Get the bridge that handles a specific job target.</summary>
    public IBridge? GetBridge(JobTarget target)
    {
        return GetBridge(target.Key);
    }

    /// <summary>
    /// Re-scan bridges to find newly installed software and start any new bridges.
    /// Called periodically or when triggered by the scanner.
    /// </summary>
    public async Task RefreshBridgesAsync(CancellationToken ct = default)
    {
        // Nothing to refresh until InitializeAsync has filled the discovered list.
        if (_discoveredBridges.Count == 0)
            return;

        var installed = _detection.DetectAll();

        for (int i = 0; i < _discoveredBridges.Count; i++)
        {
            var bridge = _discoveredBridges[i];

            // Skip bridges that are already active
            if (_activeBridges.ContainsKey(bridge.Key))
                continue;

            // Check if the host software is now installed — bridges with AlwaysStart
            // start even without detected software
            var match = installed.FirstOrDefault(s =>
                s.Name.Equals(bridge.HostName, StringComparison.OrdinalIgnoreCase) &&
                s.Version.Equals(bridge.Version, StringComparison.OrdinalIgnoreCase));

            if (match != null || bridge.AlwaysStart)
            {
                _logger.LogInformation(
                    "Bridge {Key}: {Reason} — starting",
                    bridge.Key, match != null ? "software now detected" : "AlwaysStart=true");

                // The refreshed copy replaces the entry in place so GetCapabilities and restarts
                // see the updated detection flag.
                var updated = bridge with { SoftwareDetected = match != null };
                _discoveredBridges[i] = updated;
                await StartBridgeAsync(updated, ct);
            }
        }
    }

    /// <summary>
    /// Respawn the connection of every active bridge running inside the given host process,
    /// so the next connection attempt finds the freshly launched host instance. Invoked when
    /// a monitored host session appears.
    /// </summary>
    public async Task RestartHostBridgesAsync(string hostName, CancellationToken ct = default)
    {
        // Only bridges that are active now are restarted; inactive ones for this host are left for
        // RefreshBridgesAsync to start.
        var keys = _discoveredBridges
            .Where(b => b.HostName.Equals(hostName, StringComparison.OrdinalIgnoreCase))
            .Select(b => b.Key)
            .Where(_activeBridges.ContainsKey)
            .ToList();

        foreach (var key in keys)
        {
            _logger.LogInformation(
                "Host {Host} (re)launched — restarting bridge {Key} to reconnect", hostName, key);
            await RestartBridgeAsync(key, ct);
        }
    }

    /// <summary>
    /// Check health of all active bridges and restart any that have lost connection.
    /// </summary>
    public async Task HealthCheckAsync(CancellationToken ct = default)
    {
        // Restarting removes and re-adds keys while this loop runs; ConcurrentDictionary
        // enumeration tolerates that, though a re-added bridge may or may not be visited again in
        // the same pass.
        foreach (var (key, bridge) in _activeBridges)
        {
            try
            {
                if (!await bridge.PingAsync(ct))
                {
                    _logger.LogWarning("Bridge {Key} failed ping — restarting", key);
                    await RestartBridgeAsync(key, ct);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Bridge {Key} ping threw — restarting", key);
                await RestartBridgeAsync(key, ct);
            }
        }
    }

    /// <summary>
    /// Get all capabilities from all discovered bridges (active or not, to advertise what's available).
    /// </summary>
    public IReadOnlyList<Capability> GetCapabilities()
    {
        return _discoveredBridges.Select(b =>
        {
            // Capabilities come from every discovered bridge, so hosts that are not installed are
            // still listed, with Available false and no actions.
            var isActive = _activeBridges.TryGetValue(b.Key, out var bridge);
            return new Capability
            {
                Type = WorkloadType.BIM,
                Host = b.HostName,
                Version = b.Version,
                Available = isActive && bridge!.IsRunning,
                Actions = isActive ? bridge!.SupportedActions : [],
                InstallPath = b.ExecutablePath
            };
        }).ToList();
    }

    private async Task RestartBridgeAsync(string key, CancellationToken ct)
    {
        // Dispose failures are ignored so a broken old connection cannot stop the replacement from
        // starting.
        if (_activeBridges.TryRemove(key, out var oldBridge))
        {
            try { await oldBridge.DisposeAsync(); }
            catch { /* ignore */ }
        }

        // If the key is no longer in the discovered list, the bridge stays stopped after removal.
        var info = _discoveredBridges.FirstOrDefault(b => b.Key == key);
        if (info != null)
            await StartBridgeAsync(info, ct);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var bridge in _activeBridges.Values)
        {
            try { await bridge.DisposeAsync(); }
            catch { /* ignore during shutdown */ }
        }
        _activeBridges.Clear();
    }
}
