namespace ElnoVio.Agent.Core;

/// <summary>
/// The agent's settings, bound from the "Agent" section of appsettings.json.
/// </summary>
public sealed class AgentOptions
{
    /// <summary>Absolute base address of the portal server (login page and agent hub).</summary>
    public string ServerUrl { get; set; } = "http://127.0.0.1:5080";
    /// <summary>Path of the agent hub on the portal server.</summary>
    public string HubPath { get; set; } = "/hubs/agent";
    public string LoginEmail { get; set; } = "";
    public string LoginPassword { get; set; } = "";
    /// <summary>Empty reports the machine name.</summary>
    public string AgentId { get; set; } = "";
    public int CapabilityScanIntervalSeconds { get; set; } = 60;
    /// <summary>0 or less leaves the number of concurrent jobs uncapped.</summary>
    public int MaxConcurrentJobs { get; set; } = 2;
    public int DefaultTimeoutSeconds { get; set; } = 300;
    public int WorkspaceRetentionDays { get; set; } = 7;
    /// <summary>Empty keeps job workspaces under the user's local application data.</summary>
    public string WorkspacesPath { get; set; } = "";
    /// <summary>Folder of bridge folders; a relative path is taken from the agent's folder.</summary>
    public string BridgesPath { get; set; } = "bridges";
    /// <summary>Path of the CalculiX solver; empty searches the known folders and PATH.</summary>
    public string? CalculiXPath { get; set; }
    public bool StartWithWindows { get; set; } = true;
    public bool RegisterUrlProtocol { get; set; } = true;
    /// <summary>Velopack update feed (a folder or URL); empty turns updates off.</summary>
    public string UpdateFeedUrl { get; set; } = "";
    public int UpdateCheckIntervalMinutes { get; set; } = 60;

    public string GetWorkspacesPath() => string.IsNullOrWhiteSpace(WorkspacesPath)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElnoVio", "Agent", "workspaces")
        : WorkspacesPath;

    public string GetBridgesPath() => Path.Combine(AppContext.BaseDirectory, BridgesPath);
}
