/*
 * Reads an optional bridge.json from a bridge folder into a marker record, matching keys
 * case-insensitively, and yields null when the file is absent or cannot be read or parsed.
 */
using System.IO;
using System.Text.Json;

namespace ElnoVio.Agent.Bridges;

/// <summary>
/// Declarative bridge marker: reads bridge.json from a bridge folder.
/// </summary>
public sealed record BridgeMarker
{
    public string Host { get; init; } = "";
    public string Version { get; init; } = "";
    public string ExecutionMode { get; init; } = "InProcess"; // InProcess | External

    // ---- External-only fields ----
    public string PipeName     { get; init; } = "";
    /// <summary>
    /// These have no initializer, so they stay null when the JSON omits them, unlike the
    /// empty-string defaults above.
    /// </summary>
    public string AddinAssembly      { get; init; }
    public string AddinFullClassName { get; init; }
    public string AddinId            { get; init; }
    public string AddinName          { get; init; }
    public string AddinVendorId      { get; init; }

    public const string FileName = "bridge.json";

    public static BridgeMarker? TryLoad(string bridgeDir)
    {
        var path = Path.Combine(bridgeDir, FileName);
        if (!File.Exists(path)) return null;
        // Any read or parse failure is swallowed, so a bad marker counts as no marker.
        try
        {
            return JsonSerializer.Deserialize<BridgeMarker>(
                File.ReadAllText(path), Options);
        }
        catch { return null; }
    }

    /// <summary>
    /// Lets keys such as "host" or "HOST" bind to Host.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
