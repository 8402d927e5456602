using System.Diagnostics;
using ElnoVio.Agent.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ElnoVio.Agent.Host;

/// <summary>
/// Watches for the host programs the detectors know as processes (Revit, Tekla Structures) being
/// launched, and asks the capability scanner for an immediate scan naming that host, so its bridges
/// restart and connect to the new instance.
/// </summary>
public sealed class AppLaunchWatcher(CapabilityScannerService scanner, ILogger<AppLaunchWatcher> logger) : BackgroundService
{
    /// <summary>Process name → host name as the bridges and detectors use it.</summary>
    private static readonly Dictionary<string, string> WatchedProcesses = new()
    {
        ["Revit"] = "Revit",
        ["TeklaStructures"] = "Tekla"
    };

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Processes running at start are the baseline; only ones that appear later count as launches.
        var known = WatchedProcesses.Keys.ToDictionary(p => p, ProcessIds);
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await Task.Delay(PollInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }

            foreach (var (processName, host) in WatchedProcesses)
            {
                var current = ProcessIds(processName);
                if (current.Except(known[processName]).Any())
                {
                    logger.LogInformation("{Process} launched — requesting a scan for {Host}", processName, host);
                    scanner.RequestScan(host);
                }
                known[processName] = current;
            }
        }
    }

    private static HashSet<int> ProcessIds(string processName)
    {
        var processes = Process.GetProcessesByName(processName);
        var ids = new HashSet<int>(processes.Select(p => p.Id));
        foreach (var p in processes) p.Dispose();
        return ids;
    }
}
