/*
 * Describes a solver that runs a named input file inside a workspace path, reports optional
 * progress as percent-and-message pairs and returns an integer.
 */
namespace ElnoVio.Agent.Contracts.Simulation;

/// <summary>
/// 해석 솔버 인터페이스
/// </summary>
public interface ISimulationSolver
{
    string SolverName { get; }
    string Version { get; }

    Task<bool> IsAvailableAsync(CancellationToken ct = default);
    Task<int> RunAsync(
        string workspacePath,
        string inputFileName,
        IProgress<(double percent, string message)>? progress = null,
        CancellationToken ct = default);
}

/// <summary>
/// 해석 유형
/// </summary>
public enum AnalysisType
{
    Static,
    Modal,
    /// <summary>
    /// Frequency reuses Modal's value, so the two compare equal.
    /// </summary>
    Frequency = Modal
}
