using System.Collections.Generic;

namespace ElnoVio.Agent.Contracts.BIM;

/// <summary>
/// Describes a set of property changes to apply to a BIM element.
/// Attributes carries string key-value pairs.
/// </summary>
public sealed record ElementModification
{
    public string? Profile { get; init; }
    public string? Material { get; init; }
    public string? Class { get; init; }
    public string? Phase { get; init; }
    public double? Rotation { get; init; }
    /// <summary>
    /// Record equality compares this dictionary by reference, so equal pairs in separate instances
    /// make two modifications unequal.
    /// </summary>
    public Dictionary<string, string>? Attributes { get; init; }
}
