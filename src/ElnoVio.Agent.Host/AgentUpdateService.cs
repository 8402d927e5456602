/*
 * Runs as a hosted background loop that works only when the agent was installed by Velopack and a
 * feed is set: it looks for a newer release, downloads it, waits until the job tracker reports no
 * active jobs, then applies it, which restarts the process. Each pass is followed by a wait that
 * ends after UpdateCheckIntervalMinutes, or sooner when TriggerCheck releases the semaphore. A
 * downloaded release stays in _pending, so later passes skip the feed and go straight to waiting
 * for idle, and ApplyNow uses that same release without waiting. State and PendingVersion let
 * callers follow the progress.
 */
using ElnoVio.Agent.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Velopack;

namespace ElnoVio.Agent.Host;

/// <summary>
/// Keeps the agent up to date through Velopack: checks the configured feed periodically and on
/// request, downloads a newer release, waits until no job is active, then applies it and restarts.
/// Disabled when the agent is not a Velopack install or no feed is configured.
/// </summary>
public sealed class AgentUpdateService : BackgroundService
{
    private static readonly TimeSpan IdlePoll = TimeSpan.FromSeconds(10);

    private readonly AgentOptions _options;
    private readonly JobTracker _jobs;
    private readonly ILogger<AgentUpdateService> _logger;
    private readonly UpdateManager? _manager;
    /// <summary>
    /// Starts at count 0 with a maximum of 1, so any number of TriggerCheck calls between passes
    /// queue just one extra pass, which the loop's wait consumes.
    /// </summary>
    private readonly SemaphoreSlim _checkNow = new(0, 1);
    private UpdateInfo? _pending;

    public AgentUpdateService(IOptions<AgentOptions> options, JobTracker jobs, ILogger<AgentUpdateService> logger)
    {
        _options = options.Value;
        _jobs = jobs;
        _logger = logger;
        try
        {
            // An empty feed leaves _manager null, and an exception from the constructor is only
            // logged; either way CanUpdate ends false and the state is Disabled.
            if (!string.IsNullOrWhiteSpace(_options.UpdateFeedUrl))
                _manager = new UpdateManager(_options.UpdateFeedUrl);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update manager could not be created");
        }
        CanUpdate = _manager is { IsInstalled: true };
        State = CanUpdate ? AgentUpdateState.Idle : AgentUpdateState.Disabled;
        // Outside a Velopack install the version comes from this assembly, or is 1.0.0 when the
        // assembly has none.
        CurrentVersion = _manager is { IsInstalled: true, CurrentVersion: { } v }
            ? v.ToString()
            : typeof(AgentUpdateService).Assembly.GetName().Version?.ToString() ?? "1.0.0";
    }

    /// <summary>Raised with the version about to be installed, just before the agent restarts.</summary>
    public event Action<string>? UpdateApplying;

    public string CurrentVersion { get; }
    public bool CanUpdate { get; }
    public AgentUpdateState State { get; private set; }
    public string PendingVersion { get; private set; } = "";

    /// <summary>Checks for an update now instead of at the next interval.</summary>
    public void TriggerCheck()
    {
        try { _checkNow.Release(); }
        catch (SemaphoreFullException) { /* a check is already queued */ }
    }

    /// <summary>Applies a downloaded update at once, without waiting for running jobs.</summary>
    public void ApplyNow()
    {
        // Does nothing until a download has finished, because _pending is set only after
        // DownloadUpdatesAsync returns.
        if (_pending is not null) Apply(_pending);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!CanUpdate)
        {
            _logger.LogInformation("Auto-update disabled (not a Velopack install or no feed configured)");
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (_pending is null)
                    await CheckAndDownloadAsync(stoppingToken);
                if (_pending is not null)
                {
                    State = AgentUpdateState.WaitingForIdle;
                    // Polls every 10 seconds; a stop request cancels the delay, and the catch
                    // below treats that as shutdown.
                    while (_jobs.ActiveCount > 0)
                        await Task.Delay(IdlePoll, stoppingToken);
                    // If the apply fails, _pending stays set, so each later pass waits for idle
                    // and retries the apply instead of checking the feed again.
                    Apply(_pending);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Any other failure, such as an unreachable feed, marks the state Failed, and the
                // loop still goes on to the interval wait.
                State = AgentUpdateState.Failed;
                _logger.LogWarning(ex, "Update check failed");
            }

            // With the default of 60 minutes a pass runs about hourly; the result of WaitAsync is
            // ignored because both a timeout and a TriggerCheck lead to a new pass.
            try { await _checkNow.WaitAsync(TimeSpan.FromMinutes(_options.UpdateCheckIntervalMinutes), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task CheckAndDownloadAsync(CancellationToken ct)
    {
        State = AgentUpdateState.Checking;
        var update = await _manager!.CheckForUpdatesAsync();
        if (update is null)
        {
            State = AgentUpdateState.Idle;
            return;
        }

        PendingVersion = update.TargetFullRelease.Version.ToString();
        State = AgentUpdateState.Downloading;
        _logger.LogInformation("Downloading update {Version}", PendingVersion);
        // _pending is assigned only after the download completes, so a failed or cancelled
        // download leaves it null and the next pass checks the feed again.
        await _manager.DownloadUpdatesAsync(update, null, ct);
        _pending = update;
    }

    private void Apply(UpdateInfo update)
    {
        State = AgentUpdateState.Applying;
        var version = update.TargetFullRelease.Version.ToString();
        _logger.LogInformation("Applying update {Version}", version);
        // Handlers run before ApplyUpdatesAndRestart, while the process is still alive.
        UpdateApplying?.Invoke(version);
        try { _manager!.ApplyUpdatesAndRestart(update.TargetFullRelease); }
        catch (Exception ex)
        {
            State = AgentUpdateState.Failed;
            _logger.LogError(ex, "Applying update {Version} failed", version);
        }
    }
}
