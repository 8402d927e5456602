/*
 * Carries an agent's capability report: identity and platform strings plus one entry per bridge
 * giving its name, optional version, availability and action names.
 */
namespace ElnoVio.Agent.Communication;

/// <summary>Matches the server's AgentCapabilityReportDto.</summary>
internal sealed class AgentCapabilityReportDto
{
    public string AgentId { get; set; } = "";
    public string AgentVersion { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string OperatingSystem { get; set; } = "";
    public List<BridgeCapabilityDto> Bridges { get; set; } = [];
    /// <summary>
    /// Defaults to the UTC time the object is created unless assigned.
    /// </summary>
    public DateTimeOffset ReportedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Matches the server's BridgeCapabilityDto.</summary>
internal sealed class BridgeCapabilityDto
{
    public string Bridge { get; set; } = "";
    public string? Version { get; set; }
    public bool Available { get; set; }
    public string[] Actions { get; set; } = [];
}
