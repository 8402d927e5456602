using System.Text.Json;

namespace ElnoVio.Agent.Contracts;

/// <summary>
/// A unit of work for one bridge: the action to run, its JSON payload and the bridge it targets.
/// </summary>
public sealed record JobRequest
{
    public required string JobId { get; init; }
    public required string Action { get; init; }
    public required JobTarget Target { get; init; }
    public WorkloadType WorkloadType { get; init; } = WorkloadType.BIM;
    public JsonElement Payload { get; init; }
    /// <summary>Null uses the agent's default timeout.</summary>
    public int? TimeoutSeconds { get; init; }
    public DateTimeOffset QueuedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>The host software a job runs on; Key has the same form as BridgeInfo.Key.</summary>
public sealed record JobTarget(string Host, string Version)
{
    public string Key => $"{Host.ToLowerInvariant()}-{Version.ToLowerInvariant()}";

    /// <summary>Splits a bridge key such as "tekla-2023" at its last dash into host and version.</summary>
    public static JobTarget FromKey(string key)
    {
        var dash = key.LastIndexOf('-');
        return dash > 0 ? new JobTarget(key[..dash], key[(dash + 1)..]) : new JobTarget(key, "");
    }
}

/// <summary>The outcome of a job as reported upstream.</summary>
public sealed record JobResult
{
    public required string JobId { get; init; }
    public JobStatus Status { get; init; }
    public JsonElement? Data { get; init; }
    public string? Error { get; init; }
    public string? ErrorCode { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? FinishedAt { get; init; }
}

/// <summary>A progress report from a running job.</summary>
public sealed record JobProgress(double? Percent, string? Message);

/// <summary>What one bridge offers: its host, version, availability and actions.</summary>
public sealed record Capability
{
    public WorkloadType Type { get; init; }
    public required string Host { get; init; }
    public required string Version { get; init; }
    public bool Available { get; init; }
    public IReadOnlyList<string> Actions { get; init; } = [];
    public string? InstallPath { get; init; }
}

/// <summary>The capabilities of this agent, reported upstream when they change.</summary>
public sealed record CapabilityReport
{
    public required string AgentId { get; init; }
    public required string AgentVersion { get; init; }
    public required string MachineName { get; init; }
    public required string OperatingSystem { get; init; }
    public IReadOnlyList<Capability> Capabilities { get; init; } = [];
}
