/*
 * Keeps an in-memory record of jobs keyed by job ID and moves each one through its status values
 * as callers report progress. Track must come first: every other method looks the ID up and does
 * nothing, or returns null, when it is absent. The Mark methods act only on Pending or Running
 * jobs, so once a job is Completed, Failed or Cancelled, later calls leave it unchanged. PurgeOld
 * drops finished entries by age, and BuildResult copies a job's outcome fields into a JobResult.
 */
using System.Collections.Concurrent;
using ElnoVio.Agent.Contracts;
using Microsoft.Extensions.Logging;

namespace ElnoVio.Agent.Core;

/// <summary>
/// Tracks job lifecycle: queued → running → completed/failed.
/// Thread-safe, in-memory store.
/// </summary>
public sealed class JobTracker
{
    /// <summary>
    /// Shared by all methods; the TrackedJob objects stored here are changed in place by the Mark
    /// and UpdateProgress calls rather than replaced.
    /// </summary>
    private readonly ConcurrentDictionary<string, TrackedJob> _jobs = new();
    private readonly ILogger<JobTracker> _logger;

    public JobTracker(ILogger<JobTracker> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Record a new job as queued.
    /// </summary>
    public TrackedJob Track(JobRequest request)
    {
        var job = new TrackedJob
        {
            JobId = request.JobId,
            Request = request,
            Status = JobStatus.Pending,
            QueuedAt = request.QueuedAt
        };

        // TryAdd leaves an existing entry untouched, so a repeated ID is reported by logging and
        // throwing instead of overwriting the earlier job's state.
        if (!_jobs.TryAdd(request.JobId, job))
        {
            _logger.LogWarning("Duplicate job ID: {JobId}", request.JobId);
            throw new InvalidOperationException($"Job {request.JobId} is already tracked");
        }

        _logger.LogInformation("Tracking job {JobId}: {Action} → {Target}",
            request.JobId, request.Action, request.Target.Key);

        return job;
    }

    public void MarkRunning(string jobId)
    {
        // Only a Pending job can start; a second call, or a call after the job has finished, keeps
        // StartedAt at its first value.
        if (_jobs.TryGetValue(jobId, out var job) && job.Status == JobStatus.Pending)
        {
            job.Status = JobStatus.Running;
            job.StartedAt = DateTimeOffset.UtcNow;
            _logger.LogDebug("Job {JobId} → Running", jobId);
        }
    }

    public void MarkCompleted(string jobId, System.Text.Json.JsonElement? data = null)
    {
        // Because Pending is accepted too, a job can finish without ever running; StartedAt then
        // stays null, and so does the logged DurationMs.
        if (_jobs.TryGetValue(jobId, out var job) && job.Status is JobStatus.Pending or JobStatus.Running)
        {
            job.Status = JobStatus.Completed;
            job.FinishedAt = DateTimeOffset.UtcNow;
            job.ResultData = data;
            _logger.LogInformation("Job {JobId} → Completed ({Duration}ms)", jobId, job.DurationMs);
        }
    }

    public void MarkFailed(string jobId, string error, string? errorCode = null)
    {
        if (_jobs.TryGetValue(jobId, out var job) && job.Status is JobStatus.Pending or JobStatus.Running)
        {
            job.Status = JobStatus.Failed;
            job.FinishedAt = DateTimeOffset.UtcNow;
            job.Error = error;
            job.ErrorCode = errorCode;
            _logger.LogWarning("Job {JobId} → Failed: {Error}", jobId, error);
        }
    }

    public void MarkCancelled(string jobId)
    {
        if (_jobs.TryGetValue(jobId, out var job) && job.Status is JobStatus.Pending or JobStatus.Running)
        {
            job.Status = JobStatus.Cancelled;
            job.FinishedAt = DateTimeOffset.UtcNow;
            _logger.LogInformation("Job {JobId} → Cancelled", jobId);
        }
    }

    public void UpdateProgress(string jobId, double? percent, string? message)
    {
        // Progress is written whatever the status, so it can still change after a job has
        // finished; both values replace the previous ones, null included.
        if (_jobs.TryGetValue(jobId, out var job))
        {
            job.ProgressPercent = percent;
            job.ProgressMessage = message;
        }
    }

    public TrackedJob? Get(string jobId) => _jobs.TryGetValue(jobId, out var job) ? job : null;

    public IReadOnlyList<TrackedJob> GetAll() => _jobs.Values.ToList();

    public IReadOnlyList<TrackedJob> GetActive() =>
        _jobs.Values.Where(j => j.Status is JobStatus.Pending or JobStatus.Running).ToList();

    public int ActiveCount => _jobs.Values.Count(j => j.Status is JobStatus.Pending or JobStatus.Running);

    /// <summary>
    /// Remove completed/failed jobs older than given duration.
    /// </summary>
    public int PurgeOld(TimeSpan maxAge)
    {
        // Example: with a maxAge of one hour, a job that finished 90 minutes ago falls before the
        // cutoff and is removed, while one that finished 30 minutes ago stays. Pending and Running
        // jobs are never selected.
        var cutoff = DateTimeOffset.UtcNow - maxAge;
        var toRemove = _jobs.Values
            .Where(j => j.Status is JobStatus.Completed or JobStatus.Failed or JobStatus.Cancelled)
            .Where(j => j.FinishedAt.HasValue && j.FinishedAt.Value < cutoff)
            .Select(j => j.JobId)
            .ToList();

        foreach (var id in toRemove)
            _jobs.TryRemove(id, out _);

        // Returns the number of IDs selected, counted before the removals.
        return toRemove.Count;
    }

    /// <summary>
    /// Build result transport object for a job.
    /// </summary>
    public JobResult? BuildResult(string jobId)
    {
        var job = Get(jobId);
        if (job == null) return null;

        return new JobResult
        {
            JobId = job.JobId,
            Status = job.Status,
            Data = job.ResultData,
            Error = job.Error,
            ErrorCode = job.ErrorCode,
            StartedAt = job.StartedAt,
            FinishedAt = job.FinishedAt
        };
    }
}

public sealed class TrackedJob
{
    public required string JobId { get; init; }
    public required JobRequest Request { get; init; }
    public required DateTimeOffset QueuedAt { get; init; }
    public JobStatus Status { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public System.Text.Json.JsonElement? ResultData { get; set; }
    public string? Error { get; set; }
    public string? ErrorCode { get; set; }
    public double? ProgressPercent { get; set; }
    public string? ProgressMessage { get; set; }
    /// <summary>
    /// Null unless both timestamps are set; a start at 2.000 s and a finish at 3.250 s give 1250,
    /// and the cast drops any fraction of a millisecond.
    /// </summary>
    public long? DurationMs => StartedAt.HasValue && FinishedAt.HasValue
        ? (long)(FinishedAt.Value - StartedAt.Value).TotalMilliseconds
        : null;
}
