namespace ElnoVio.Agent.Contracts;

/// <summary>
/// 작업 유형
/// </summary>
public enum WorkloadType
{
    BIM,
    Simulation,
    Automation
}

/// <summary>
/// 작업 상태
/// </summary>
public enum JobStatus
{
    /// <summary>
    /// Values are numbered by position, so reordering them changes any numerically serialized
    /// state.
    /// </summary>
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled
}
