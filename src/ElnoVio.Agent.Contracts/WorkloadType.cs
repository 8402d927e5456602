namespace ElnoVio.Agent.Contracts;

/// <summary>
/// 작업 유형
/// </summary>
public enum WorkloadType
{
    BIM,
    Simulation,
    Automation,
    Cad = BIM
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
    Cancelled,
    Queued = Pending
}
