using System.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ElnoVio.Agent.Bridges;

namespace ElnoVio.Agent.Core;

/// <summary>
/// Installs a Revit .addin manifest for every add-in bridge (a bridge.json with Addin* fields) into
/// the user's Revit Addins\&lt;version&gt; folder, so Revit loads the bridge add-in at its next start.
/// </summary>
public sealed class AddinDeploymentService(IOptions<AgentOptions> options, ILogger<AddinDeploymentService> logger)
{
    private readonly string _bridgesPath = options.Value.GetBridgesPath();

    /// <summary>The per-user Revit add-in root; manifests go in a subfolder per Revit version.</summary>
    public static string AddinsRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins");

    /// <summary>Writes each missing or changed manifest and returns how many were written.</summary>
    public int DeployRevitAddins()
    {
        if (!Directory.Exists(_bridgesPath)) return 0;

        var written = 0;
        foreach (var dir in Directory.GetDirectories(_bridgesPath))
        {
            var marker = BridgeMarker.TryLoad(dir);
            if (marker is null || string.IsNullOrEmpty(marker.AddinAssembly) || string.IsNullOrEmpty(marker.AddinFullClassName))
                continue;

            var manifest = BuildManifest(marker, Path.GetFullPath(Path.Combine(dir, marker.AddinAssembly)));
            var target = Path.Combine(AddinsRoot, marker.Version, (marker.AddinName ?? Path.GetFileName(dir)) + ".addin");
            if (File.Exists(target) && File.ReadAllText(target) == manifest) continue;

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, manifest);
            logger.LogInformation("Revit add-in manifest written: {Path}", target);
            written++;
        }
        return written;
    }

    private static string BuildManifest(BridgeMarker m, string assemblyPath) => $"""
        <?xml version="1.0" encoding="utf-8"?>
        <RevitAddIns>
          <AddIn Type="Application">
            <Name>{SecurityElement.Escape(m.AddinName ?? m.Host)}</Name>
            <Assembly>{SecurityElement.Escape(assemblyPath)}</Assembly>
            <FullClassName>{SecurityElement.Escape(m.AddinFullClassName)}</FullClassName>
            <ClientId>{SecurityElement.Escape(m.AddinId ?? "")}</ClientId>
            <VendorId>{SecurityElement.Escape(m.AddinVendorId ?? "")}</VendorId>
          </AddIn>
        </RevitAddIns>
        """;
}
