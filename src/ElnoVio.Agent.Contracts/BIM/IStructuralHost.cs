/*
 * Declares what a structural BIM host must offer: a connection check, element reads (all,
 * filtered, selected or by id) as ElementDto, creation of beams and plates that each return a
 * string, move, modify and delete by element id, and model info and saving.
 */
namespace ElnoVio.Agent.Contracts.BIM;

/// <summary>
/// 구조 BIM 소프트웨어 호스트
/// </summary>
public interface IStructuralHost
{
    string HostName { get; }
    string Version { get; }

    Task<bool> IsConnectedAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ElementDto>> GetElementsAsync(
        ElementFilter? filter = null, CancellationToken ct = default);
    Task<IReadOnlyList<ElementDto>> GetSelectedElementsAsync(
        CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle a missing element.
    /// </summary>
    Task<ElementDto?> GetElementByIdAsync(
        string id, CancellationToken ct = default);
    Task<string> CreateBeamAsync(
        BeamDto beam, CancellationToken ct = default);
    Task<string> CreatePlateAsync(
        PlateDto plate, CancellationToken ct = default);
    Task MoveElementAsync(
        string elementId, Vector3D delta, CancellationToken ct = default);
    Task DeleteElementAsync(
        string elementId, CancellationToken ct = default);
    Task ModifyElementAsync(
        string elementId,
        ElementModification modification,
        CancellationToken ct = default);
    Task<ModelInfo> GetModelInfoAsync(CancellationToken ct = default);
    Task SaveModelAsync(CancellationToken ct = default);
}
