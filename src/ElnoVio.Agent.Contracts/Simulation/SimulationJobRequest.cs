using System.Text.Json;

namespace ElnoVio.Agent.Contracts.Simulation;

/// <summary>
/// DTO para solicitar un cálculo de elementos finitos 3D.
/// </summary>
public sealed class SimulationJobRequest
{
    /// <summary>
    /// JSON de una malla <see cref="ElnoVio.Agent.Contracts.BIM.StructuralMesh"/>.
    /// </summary>
    public string MeshJson { get; init; } = string.Empty;

    /// <summary>
    /// Condiciones de borde (apoyos y cargas externas).
    /// </summary>
    public JsonElement BoundaryConditions { get; init; }

    /// <summary>
    /// Tipo de análisis (estático preliminar o modal).
    /// </summary>
    public AnalysisType AnalysisType { get; init; }

    /// <summary>
    /// (Opcional) Ubicación temporal donde guardamos el Job. Se asigna en el server.
    /// </summary>
    public string WorkspacePath { get; init; } = string.Empty;
}
