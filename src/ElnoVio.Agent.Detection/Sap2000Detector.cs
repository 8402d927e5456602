/*
 * Runs the folder scan first, then the registry, then COM, each through Try, so one failure is
 * logged and the others continue. All three write into a case-insensitive dictionary keyed by
 * version. TryAdd keeps the first entry per key, so folder-scan results take precedence over
 * registry and COM results for the same version.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ElnoVio.Agent.Detection;

/// <summary>
/// Detects installed SAP2000 versions via registry, install-directory layout,
/// and COM registration (CSI.SAP2000.API.SapObject).
/// </summary>
public sealed class Sap2000Detector : ISoftwareDetector
{
    private readonly ILogger<Sap2000Detector> _logger;

    public Sap2000Detector(ILogger<Sap2000Detector> logger)
    {
        _logger = logger;
    }

    public string SoftwareName => "SAP2000";

    public IReadOnlyList<DetectedSoftware> Detect()
    {
        var results = new Dictionary<string, DetectedSoftware>(StringComparer.OrdinalIgnoreCase);

        Try(() => DetectFromInstallPaths(results), "install-path");
        Try(() => DetectFromRegistry(results), "registry");
        Try(() => DetectFromCom(results), "COM");

        _logger.LogInformation("SAP2000 detection: found {Count} installation(s)", results.Count);

        return results.Values.ToList();
    }

    private static void DetectFromInstallPaths(Dictionary<string, DetectedSoftware> results)
    {
        string[] searchRoots =
        [
            @"C:\Program Files\Computers and Structures",
            @"C:\Program Files (x86)\Computers and Structures"
        ];

        foreach (var root in searchRoots)
        {
            if (!Directory.Exists(root)) continue;

            // A folder is reported only when it holds the executable, and its version comes from
            // the folder name alone, so 'X v24' gives '24'.
            foreach (var dir in Directory.GetDirectories(root, "SAP2000*"))
            {
                var version = ExtractVersion(Path.GetFileName(dir));
                var exe = FindExe(dir);
                if (exe != null)
                {
                    results.TryAdd(version, Make(version, dir, exe));
                }
            }
        }
    }

    private static void DetectFromRegistry(Dictionary<string, DetectedSoftware> results)
    {
        string[] keys =
        [
            @"SOFTWARE\Computers and Structures\SAP2000",
            @"SOFTWARE\CSI\SAP2000"
        ];

        foreach (var registryPath in keys)
        {
            using var key = Registry.LocalMachine.OpenSubKey(registryPath);
            if (key == null) continue;

            foreach (var subKeyName in key.GetSubKeyNames())
            {
                using var sub = key.OpenSubKey(subKeyName);
                // InstallDir is preferred and Path is the fallback; a missing or nonexistent
                // folder skips the subkey. Unlike the folder scan, an entry is added here even
                // when FindExe returns null.
                var installDir = (sub?.GetValue("InstallDir") as string)
                              ?? (sub?.GetValue("Path") as string);
                if (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir)) continue;

                var version = ExtractVersion(subKeyName);
                results.TryAdd(version, Make(version, installDir, FindExe(installDir)));
            }
        }
    }

    private static void DetectFromCom(Dictionary<string, DetectedSoftware> results)
    {
        // Only one ProgID is checked. Its CLSID leads to the LocalServer32 default value, which
        // must name an existing file once its quotes are trimmed.
        using var clsidKey = Registry.ClassesRoot.OpenSubKey(@"CSI.SAP2000.API.SapObject\CLSID");
        var clsid = clsidKey?.GetValue(null) as string;
        if (clsid == null) return;

        using var serverKey = Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid}\LocalServer32");
        var serverPath = (serverKey?.GetValue(null) as string)?.Trim('"');
        if (string.IsNullOrEmpty(serverPath) || !File.Exists(serverPath)) return;

        var dir = Path.GetDirectoryName(serverPath)!;
        var version = ExtractVersion(dir);
        results.TryAdd(version, Make(version, dir, serverPath));
    }

    /// <summary>
    /// Shared builder for entries; IsRunning is left false because no process is checked.
    /// </summary>
    private static DetectedSoftware Make(string version, string dir, string? exe)
    {
        return new DetectedSoftware
        {
            Name = "SAP2000",
            Version = version,
            InstallPath = dir,
            ExecutablePath = exe
        };
    }

    private static string? FindExe(string dir)
    {
        // The first existing name in this order wins; the method returns null when neither exists.
        foreach (var name in new[] { "SAP2000.exe", "sap2000.exe" })
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Parses like the major-version helper in the other structural detector, but with a floor of
    /// 14: 'v23.1' gives '23', while a part like '12' is passed over. If no part fits, the whole
    /// input is the key.
    /// </summary>
    private static string ExtractVersion(string input)
    {
        foreach (var part in input.Split(' ', '-', '_', '\\', '/'))
        {
            var cleaned = part.TrimStart('v', 'V');
            var dot = cleaned.IndexOf('.');
            if (dot > 0) cleaned = cleaned[..dot];

            if (int.TryParse(cleaned, out var num) && num is >= 14 and <= 99)
                return num.ToString();
        }
        return input;
    }

    /// <summary>
    /// Runs one lookup and logs any exception at debug level under the given label instead of
    /// rethrowing it.
    /// </summary>
    private void Try(Action action, string label)
    {
        try { action(); }
        catch (Exception ex) { _logger.LogDebug(ex, "SAP2000 {Label} detection failed", label); }
    }
}
