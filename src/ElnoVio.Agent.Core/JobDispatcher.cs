using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ElnoVio.Agent.Contracts;
using ElnoVio.Agent.Bridges;

namespace ElnoVio.Agent.Core;

/// <summary>
/// Dispatches jobs to the correct bridge based on workload type and target.
/// Creates a per-job workspace, injects workspacePath into simulation payloads,
/// manages job lifecycle via JobTracker.
/// </summary>
public sealed class JobDispatcher(
    JobTracker tracker,
    BridgeManager bridges,
    WorkspaceManager workspaces,
    IOptions<AgentOptions> options,
    ILogger<JobDispatcher> logger)
{
    /// <summary>Optional callback for job completion notification (used when running in portal mode).</summary>
    public event Func<JobResult, Task>? OnJobCompleted;

    /// <summary>Optional callback for job progress notification.</summary>
    public event Func<JobProgress, Task>? OnJobProgress;

    private readonly AgentOptions _options = options.Value;

    // Caps how many jobs may actively hold a bridge at once. 0 = uncapped.
    private readonly SemaphoreSlim _concurrencyGate = CreateConcurrencyGate(options.Value.MaxConcurrentJobs);

    private static SemaphoreSlim CreateConcurrencyGate(int maxConcurrentJobs)
    {
        // Zero or negative configures no cap; int.MaxValue stands in for unlimited.
        var slots = maxConcurrentJobs > 0 ? maxConcurrentJobs : int.MaxValue;
        return new SemaphoreSlim(slots, slots);
    }

    /// <summary>
    /// Dispatch a job request. Throws if the target bridge is unavailable or the workload type is unsupported.
    /// </summary>
    public Task<TrackedJob> DispatchAsync(JobRequest request, CancellationToken ct = default)
    {
        // Validate workload type is supported
        if (request.WorkloadType is not (WorkloadType.BIM or WorkloadType.Simulation))
            throw new NotSupportedException($"Workload type '{request.WorkloadType}' is not yet supported");

        // Simulation jobs are only accepted for a "CalculiX" target; reject anything else
        // up front with a clear message.
        if (request.WorkloadType == WorkloadType.Simulation &&
            !request.Target.Host.Equals("CalculiX", StringComparison.OrdinalIgnoreCase))
        {
            // Checked before the bridge lookup so an unsupported simulation host gets this message
            // rather than the generic "no active bridge" error.
            throw new NotSupportedException(
                $"Unsupported simulation target '{request.Target.Host}'. Only 'CalculiX' is supported.");
        }

        // An unknown target throws synchronously, before the job is tracked, so rejected requests
        // leave no tracker entry.
        var bridge = bridges.GetBridge(request.Target)
            ?? throw new InvalidOperationException(
                $"No active bridge for target '{request.Target.Key}'. " +
                $"Available: [{string.Join(", ", bridges.ActiveBridges.Select(b => b.Key))}]");

        // Track the job
        var tracked = tracker.Track(request);

        // Execute asynchronously so we return the Accepted response immediately
        _ = ExecuteJobAsync(tracked, bridge, ct);

        // Returns as soon as the job is tracked; the outcome arrives only through the tracker and
        // OnJobCompleted.
        return Task.FromResult(tracked);
    }

    /// <summary>
    /// Mark a running or queued job as cancelled.
    /// </summary>
    public void Cancel(string jobId)
    {
        // This only records the status; the running bridge call is not cancelled from here. The
        // catch below reads that status to tell a cancelled job from a timeout.
        tracker.MarkCancelled(jobId);
    }

    /// <summary>
    /// Injects workspacePath into the simulation payload (creating a new object if needed).
    /// Used for simulation jobs so the bridge knows where to write artifacts.
    /// </summary>
    private static JsonElement InjectWorkspacePath(JsonElement payload, string workspacePath)
    {
        var dict = new Dictionary<string, object?>();

        // A non-object payload, such as null or an array, is dropped, and the result holds only
        // workspacePath.
        if (payload.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in payload.EnumerateObject())
                dict[prop.Name] = prop.Value.Clone();
        }

        // Overwrites any workspacePath the caller sent.
        dict["workspacePath"] = workspacePath;

        var bytes = JsonSerializer.SerializeToUtf8Bytes(dict);
        using var doc = JsonDocument.Parse(bytes);
        // Cloned because the document is disposed on return and its root element would otherwise
        // be invalid.
        return doc.RootElement.Clone();
    }

    private async Task ExecuteJobAsync(TrackedJob tracked, IBridge bridge, CancellationToken ct)
    {
        var request = tracked.Request;

        // Wait for a concurrency slot before occupying the bridge. The semaphore grants roughly
        // FIFO, so capacity goes first-come-first-served — see MaxConcurrentJobs.
        // Waiting happens inside the try, so a job cancelled while queued takes no slot, releases
        // none, and still ends through the catch and the completion callback.
        var slotTaken = false;
        try
        {
            // Create a unique workspace for this job; a failure here fails the job.
            var workspace = workspaces.CreateWorkspace(request.JobId);

            await _concurrencyGate.WaitAsync(ct);
            slotTaken = true;
            tracker.MarkRunning(request.JobId);
            // A job cancelled while it was queued does not run.
            if (tracked.Status == JobStatus.Cancelled) throw new OperationCanceledException();

            // A request's TimeoutSeconds wins over the default; only the time spent running
            // counts, not time queued for a slot.
            using var timeout = new CancellationTokenSource(
                TimeSpan.FromSeconds(request.TimeoutSeconds ?? _options.DefaultTimeoutSeconds));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);

            // Progress<T> posts to the captured synchronization context or the thread pool, so
            // updates may arrive after the job has completed.
            var progress = new Progress<JobProgress>(p =>
            {
                tracker.UpdateProgress(request.JobId, p.Percent, p.Message);
                // Fire-and-forget: any fault in the progress handler is not observed.
                _ = OnJobProgress?.Invoke(p);
            });

            // Inject workspacePath into the payload for simulation workloads
            var payload = request.WorkloadType == WorkloadType.Simulation
                ? InjectWorkspacePath(request.Payload, workspace)
                : request.Payload;

            var result = await bridge.ExecuteAsync(request.Action, payload, progress, linked.Token);

            tracker.MarkCompleted(request.JobId, result);
        }
        catch (OperationCanceledException)
        {
            // A cancelled caller token or an explicit Cancel ends the job Cancelled; otherwise it timed out.
            if (ct.IsCancellationRequested)
                tracker.MarkCancelled(request.JobId);
            else if (tracked.Status != JobStatus.Cancelled)
                tracker.MarkFailed(request.JobId, "Job timed out", "TIMEOUT");
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException from the bridge is treated as a bridge-level failure
            // rather than an internal error.
            tracker.MarkFailed(request.JobId, ex.Message, "BRIDGE_ERROR");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unhandled error executing job {JobId}", request.JobId);
            tracker.MarkFailed(request.JobId, ex.Message, "INTERNAL_ERROR");
        }
        finally
        {
            // Hand the slot on before awaiting the completion callback — it can stall and
            // must not hold capacity.
            if (slotTaken) _concurrencyGate.Release();

            // Build the result BEFORE the callback; the callback receives the finished result explicitly.
            var finalResult = tracker.BuildResult(request.JobId);

            // BuildResult may return null, and then no completion callback is raised.
            if (finalResult is not null && OnJobCompleted is not null)
            {
                try { await OnJobCompleted(finalResult); }
                catch (Exception ex) { logger.LogError(ex, "Error in OnJobCompleted handler for {JobId}", request.JobId); }
            }
        }
    }
}
