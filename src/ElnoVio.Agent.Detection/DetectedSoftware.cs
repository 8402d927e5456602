/*
 * Immutable description of one found installation; Name, Version and InstallPath must be set,
 * while ExecutablePath may stay null.
 */
namespace ElnoVio.Agent.Detection;

public sealed record DetectedSoftware
{
    public required string Name { get; init; }
    public required string Version { get; init; }
    public required string InstallPath { get; init; }
    public bool IsRunning { get; init; }
    public string? ExecutablePath { get; init; }
}
