namespace ElnoVio.Agent.Communication;

/// <summary>Matches the server's AgentCommandDto — received from SignalR.</summary>
internal sealed class AgentCommandDto
{
    public string SessionId { get; set; } = "";
    public string CommandId { get; set; } = "";
    public string Action { get; set; } = "";

    /// <summary>The full request JSON (serialized ToolExecutionRequest).</summary>
    public string PayloadJson { get; set; } = "{}";

    /// <summary>
    /// Defaults apply when the server omits a field: 300 seconds and the "tekla-2023" bridge.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 300;

    /// <summary>Named bridge instance the server wants this command routed to.</summary>
    public string Bridge { get; set; } = "tekla-2023";
}
