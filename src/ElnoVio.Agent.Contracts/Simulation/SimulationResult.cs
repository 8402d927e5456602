using System.Collections.Generic;
using System.Text.Json;
using ElnoVio.Agent.Contracts.BIM;

namespace ElnoVio.Agent.Contracts.Simulation;

/// <summary>
/// Contiene el resultado del ensamblado y ejecución del motor FEM.
/// </summary>
public sealed class SimulationResult
{
    /// <summary>
    /// Indica si el cálculo terminó exitosamente.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Mensaje de error en caso de <see cref="Success"/> falso.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Key = Node ID.
    /// Value = {X, Y, Z} Coordenates.
    /// </summary>
    public Dictionary<string, Point3D> NodeCoordinates { get; init; } = new();

    /// <summary>
    /// Diccionario de Desplazamientos nodales calculados por el FEM solver.
    /// </summary>
    public Dictionary<string, Point3D> NodalDisplacements { get; init; } = new();

    /// <summary>
    /// Diccionario simplificado de las conexiones de cada elemento para renderizar vectores.
    /// </summary>
    public Dictionary<string, string[]> Elements { get; init; } = new();

    /// <summary>
    /// Tensiones y esfuerzos por elemento.
    /// </summary>
    public JsonElement? StressResults { get; init; }

    /// <summary>
    /// Log de la consola del FEM Engine.
    /// </summary>
    public string SolverLog { get; init; } = string.Empty;
}
