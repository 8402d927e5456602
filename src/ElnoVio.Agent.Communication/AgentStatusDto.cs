/*
 * Carries whether the agent is connected, its session id, a version string, a model-open flag and
 * an optional capability report.
 */
namespace ElnoVio.Agent.Communication;

/// <summary>Matches the server's AgentStatusDto.</summary>
internal sealed class AgentStatusDto
{
    public bool IsConnected { get; set; }
    public string SessionId { get; set; } = "";
    public string TeklaVersion { get; set; } = "";
    public bool TeklaModelOpen { get; set; }
    public AgentCapabilityReportDto? Capabilities { get; set; }
}
