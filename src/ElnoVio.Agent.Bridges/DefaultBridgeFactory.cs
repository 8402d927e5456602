/*
 * Scans each subfolder of the bridges path for a marker file, turns every usable marker into a
 * BridgeInfo, and later maps a BridgeInfo to a concrete bridge. Folders are visited in
 * case-insensitive name order, so discovery order is stable. The execution mode decides where the
 * executable is looked for. It also decides which class Create builds: the in-process CalculiX
 * bridge, an add-in pipe bridge when a pipe name is set, or a launched-process bridge otherwise.
 */
using ElnoVio.Bridge.CalculiX;
using Microsoft.Extensions.Logging;

namespace ElnoVio.Agent.Bridges;

/// <summary>
/// Discovers bridges from the bridge folders under the bridges path (one bridge.json each) and
/// creates the bridge implementation for each execution mode.
/// </summary>
public sealed class DefaultBridgeFactory(string bridgesPath, ILoggerFactory loggerFactory, string? calculiXPath) : IBridgeFactory
{
    private readonly ILogger _logger = loggerFactory.CreateLogger<DefaultBridgeFactory>();

    public IReadOnlyList<BridgeInfo> DiscoverBridges()
    {
        var found = new List<BridgeInfo>();
        // A missing folder is logged and yields an empty list instead of an exception.
        if (!Directory.Exists(bridgesPath))
        {
            _logger.LogWarning("Bridges folder {Path} does not exist", bridgesPath);
            return found;
        }

        foreach (var dir in Directory.GetDirectories(bridgesPath).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var marker = BridgeMarker.TryLoad(dir);
            // Folders with no loadable marker, or whose marker lacks a host or version, are
            // skipped.
            if (marker is null || string.IsNullOrEmpty(marker.Host) || string.IsNullOrEmpty(marker.Version))
            {
                _logger.LogDebug("Skipping {Dir}: no readable {File}", dir, BridgeMarker.FileName);
                continue;
            }

            // "External" is accepted as a short form of ExternalProcess; any other value is parsed
            // case-insensitively as an enum name, and an unparsable one falls back to InProcess.
            var mode = marker.ExecutionMode.Equals("External", StringComparison.OrdinalIgnoreCase)
                ? BridgeExecutionMode.ExternalProcess
                : Enum.TryParse<BridgeExecutionMode>(marker.ExecutionMode, true, out var parsed) ? parsed : BridgeExecutionMode.InProcess;

            // Precedence: the add-in assembly inside the folder, else the configured CalculiX path
            // for in-process bridges (empty when unset), else the folder's first .exe, else empty.
            var executable = !string.IsNullOrEmpty(marker.AddinAssembly) ? Path.Combine(dir, marker.AddinAssembly)
                : mode == BridgeExecutionMode.InProcess ? calculiXPath ?? ""
                : Directory.GetFiles(dir, "*.exe").FirstOrDefault() ?? "";

            // Only in-process bridges are marked AlwaysStart, and an empty PipeName is stored as
            // null, which later steers Create away from the add-in pipe bridge.
            found.Add(new BridgeInfo
            {
                HostName = marker.Host,
                Version = marker.Version,
                ExecutablePath = executable,
                ExecutionMode = mode,
                ConnectPipeName = string.IsNullOrEmpty(marker.PipeName) ? null : marker.PipeName,
                AlwaysStart = mode == BridgeExecutionMode.InProcess
            });
        }

        _logger.LogInformation("Discovered {Count} bridge(s) in {Path}", found.Count, bridgesPath);
        return found;
    }

    /// <summary>
    /// The in-process case matches the host name CalculiX only, so any other in-process host falls
    /// through to NotSupportedException; each call builds a new bridge, and for CalculiX a new
    /// runner.
    /// </summary>
    public IBridge Create(BridgeInfo info) => info.ExecutionMode switch
    {
        BridgeExecutionMode.InProcess when info.HostName.Equals("CalculiX", StringComparison.OrdinalIgnoreCase) =>
            new CalculiXBridge(info, new CalculiXRunner(calculiXPath, loggerFactory.CreateLogger<CalculiXRunner>())),
        BridgeExecutionMode.ExternalProcess when info.ConnectPipeName is not null =>
            new AddinPipeBridge(info, loggerFactory.CreateLogger<AddinPipeBridge>()),
        BridgeExecutionMode.ExternalProcess =>
            new ProcessPipeBridge(info, loggerFactory.CreateLogger<ProcessPipeBridge>()),
        _ => throw new NotSupportedException($"Bridge {info.Key}: execution mode {info.ExecutionMode} is not supported for host {info.HostName}")
    };
}
