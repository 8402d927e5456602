/*
 * Gives each job its own directory under a configured root, with input, output and logs
 * subfolders, and removes those directories one at a time or by age. The root is created when the
 * manager is built. CreateWorkspace, GetWorkspacePath and DeleteWorkspace all find a job's folder
 * by combining the root with the job ID. Deletion failures are logged and swallowed rather than
 * thrown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElnoVio.Agent.Core;

/// <summary>
/// Manages job-scoped filesystem workspaces.
/// </summary>
public sealed class WorkspaceManager
{
    private readonly string _root;
    private readonly int _retentionDays;
    private readonly ILogger<WorkspaceManager> _logger;

    public WorkspaceManager(IOptions<AgentOptions> options, ILogger<WorkspaceManager> logger)
    {
        _root = options.Value.GetWorkspacesPath();
        _retentionDays = options.Value.WorkspaceRetentionDays;
        _logger = logger;

        Directory.CreateDirectory(_root);
    }

    /// <summary>
    /// Create a workspace directory for a job. Returns the path.
    /// </summary>
    public string CreateWorkspace(string jobId)
    {
        var path = Path.Combine(_root, jobId);
        // CreateDirectory also creates the job folder itself and does nothing for folders that
        // already exist, so calling this twice for one job is harmless.
        Directory.CreateDirectory(Path.Combine(path, "input"));
        Directory.CreateDirectory(Path.Combine(path, "output"));
        Directory.CreateDirectory(Path.Combine(path, "logs"));

        _logger.LogDebug("Created workspace for job {JobId}: {Path}", jobId, path);
        return path;
    }

    /// <summary>
    /// Get workspace path for a job (null if not exists).
    /// </summary>
    public string? GetWorkspacePath(string jobId)
    {
        var path = Path.Combine(_root, jobId);
        return Directory.Exists(path) ? path : null;
    }

    /// <summary>
    /// Delete a specific job workspace.
    /// </summary>
    public void DeleteWorkspace(string jobId)
    {
        var path = Path.Combine(_root, jobId);
        if (Directory.Exists(path))
        {
            try
            {
                Directory.Delete(path, recursive: true);
                _logger.LogDebug("Deleted workspace for job {JobId}", jobId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete workspace for job {JobId}", jobId);
            }
        }
    }

    /// <summary>
    /// Remove workspaces older than retention period.
    /// </summary>
    public int Cleanup()
    {
        // Example: with a retention of 7 days, a workspace created 8 days ago is older than the
        // cutoff and is deleted, while one created 6 days ago is kept. Age is judged by the
        // directory's creation time, not by when it was last written.
        var cutoff = DateTime.UtcNow.AddDays(-_retentionDays);
        var cleaned = 0;

        if (!Directory.Exists(_root)) return 0;

        foreach (var dir in Directory.GetDirectories(_root))
        {
            // Each directory has its own try block, so one failure is logged and the loop goes on
            // to the rest.
            try
            {
                var info = new DirectoryInfo(dir);
                if (info.CreationTimeUtc < cutoff)
                {
                    Directory.Delete(dir, recursive: true);
                    cleaned++;
                    _logger.LogDebug("Cleaned up old workspace: {Dir}", dir);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to clean up workspace: {Dir}", dir);
            }
        }

        if (cleaned > 0)
            _logger.LogInformation("Workspace cleanup: removed {Count} old workspaces", cleaned);

        return cleaned;
    }
}

/// <summary>
/// In declaration order the members take the default integer values 0 for Idle through 6 for
/// Failed.
/// </summary>
public enum AgentUpdateState
{
    Idle,
    Checking,
    Downloading,
    WaitingForIdle,
    Applying,
    Disabled,
    Failed
}
