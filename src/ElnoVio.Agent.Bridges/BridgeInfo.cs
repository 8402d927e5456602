namespace ElnoVio.Agent.Bridges;

/// <summary>How the agent should execute a bridge's actions.</summary>
public enum BridgeExecutionMode
{
    /// <summary>Start bridge as a separate process, call it over named pipe (default).</summary>
    ExternalProcess,
    /// <summary>Bridge lives inside the agent process — no separate process.</summary>
    InProcess,
    /// <summary>Windows COM automation bridge.</summary>
    ComAutomation
}

/// <summary>Describes a bridge that was discovered on disk.</summary>
public sealed record BridgeInfo
{
    /// <summary>
    /// HostName and Version form Key once lower-cased. For example, "MyHost" and "V2" give
    /// "myhost-v2". ToLowerInvariant keeps the key the same under any culture.
    /// </summary>
    public required string HostName { get; init; }
    public required string Version { get; init; }
    public required string ExecutablePath { get; init; }
    public bool SoftwareDetected { get; init; }
    /// <summary>
    /// Defaults to ExternalProcess, whereas a marker with no ExecutionMode reads as "InProcess".
    /// The two are separate types with differently named values.
    /// </summary>
    public BridgeExecutionMode ExecutionMode { get; init; } = BridgeExecutionMode.ExternalProcess;

    /// <summary>Extra arguments passed to the bridge process on start.</summary>
    public string ExtraArgs { get; init; } = string.Empty;

    /// <summary>When true, the Agent always starts the bridge even if SoftwareDetected is false.</summary>
    public bool AlwaysStart { get; init; }

    /// <summary>The pipe name to connect to, if any.</summary>
    public string? ConnectPipeName { get; init; }

    /// <summary>Stable identity: lower-cased host + version.</summary>
    public string Key => $"{HostName.ToLowerInvariant()}-{Version.ToLowerInvariant()}";
}
