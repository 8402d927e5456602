namespace ElnoVio.Agent.Communication;

/// <summary>Matches the server's AgentResultDto — sent back via SignalR.</summary>
internal sealed class AgentResultDto
{
    public string CommandId { get; set; } = "";
    public string Action { get; set; } = "";
    public bool Success { get; set; }
    public string? ResultJson { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Elapsed time of the command in milliseconds.
    /// </summary>
    public long DurationMs { get; set; }
}
