using System.Collections.Generic;

namespace ElnoVio.Agent.Contracts.BIM;

/// <summary>
/// Summary of the open model document.
/// Properties carries additional metadata as string key-value pairs.
/// </summary>
public sealed record ModelInfo
{
    public string? ModelName { get; init; }
    public string? ModelPath { get; init; }
    public string? Units { get; init; }
    public string? ProjectNumber { get; init; }
    /// <summary>
    /// A with-expression copy shares this dictionary, so changing its entries affects the original
    /// too.
    /// </summary>
    public Dictionary<string, string>? Properties { get; init; }
}
