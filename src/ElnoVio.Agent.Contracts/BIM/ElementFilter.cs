/*
 * Holds optional, init-only selection criteria and a count cap; nothing is validated or defaulted
 * here.
 */
namespace ElnoVio.Agent.Contracts.BIM;

/// <summary>
/// Criteria for selecting BIM elements.
/// </summary>
public sealed record ElementFilter
{
    public string? ElementType { get; init; }
    public string? Profile { get; init; }
    public string? Material { get; init; }
    public string? Class { get; init; }
    public string? Phase { get; init; }
    /// <summary>
    /// Any integer, including zero or negative, is stored as given.
    /// </summary>
    public int? MaxCount { get; init; }
}
