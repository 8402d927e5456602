/*
 * Finds installations of one structural program through three lookups run in turn: vendor registry
 * keys, the COM server registered for its API object, and folder names under the vendor's Program
 * Files roots. All three write into one dictionary keyed by a version string compared
 * case-insensitively. TryAdd keeps the first entry per key, so registry data wins over COM, and
 * COM wins over folder scans. Each lookup is wrapped on its own, so a failure is logged at debug
 * level and the next lookup still runs.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ElnoVio.Agent.Detection;

public sealed class EtabsDetector : ISoftwareDetector
{
    private readonly ILogger<EtabsDetector> _logger;

    public EtabsDetector(ILogger<EtabsDetector> logger)
    {
        _logger = logger;
    }

    public string SoftwareName => "ETABS";

    public IReadOnlyList<DetectedSoftware> Detect()
    {
        var results = new Dictionary<string, DetectedSoftware>(StringComparer.OrdinalIgnoreCase);

        try { DetectFromRegistry(results); }
        catch (Exception ex) { _logger.LogDebug(ex, "Registry detection failed for ETABS"); }

        try { DetectFromComRegistration(results); }
        catch (Exception ex) { _logger.LogDebug(ex, "COM detection failed for ETABS"); }

        try { DetectFromInstallPaths(results); }
        catch (Exception ex) { _logger.LogDebug(ex, "Install path detection failed for ETABS"); }

        _logger.LogInformation("ETABS detection: found {Count} installations", results.Count);

        return results.Values.ToList();
    }

    /// <summary>
    /// Each subkey under the two paths stands for one version. Its folder comes from the InstallDir
    /// value, else the Path value, and must exist on disk. ExecutablePath stays null when neither
    /// known executable is in that folder.
    /// </summary>
    private void DetectFromRegistry(Dictionary<string, DetectedSoftware> results)
    {
        var registryPaths = new[]
        {
            @"SOFTWARE\Computers and Structures\ETABS",
            @"SOFTWARE\CSI\ETABS"
        };

        foreach (var registryPath in registryPaths)
        {
            using var key = Registry.LocalMachine.OpenSubKey(registryPath);
            if (key == null) continue;

            foreach (var subKeyName in key.GetSubKeyNames())
            {
                using var subKey = key.OpenSubKey(subKeyName);
                var installDir = subKey?.GetValue("InstallDir") as string
                              ?? subKey?.GetValue("Path") as string;

                if (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir)) continue;

                var version = ExtractMajorVersion(subKeyName);
                results.TryAdd(version, new DetectedSoftware
                {
                    Name = SoftwareName,
                    Version = version,
                    InstallPath = installDir,
                    ExecutablePath = FindEtabsExe(installDir)
                });
            }
        }
    }

    private void DetectFromComRegistration(Dictionary<string, DetectedSoftware> results)
    {
        string[] progIds =
        [
            "CSI.ETABS.API.ETABSObject",
            "CSI.ETABS.API.ETABSObject.1"
        ];

        foreach (var progId in progIds)
        {
            // Resolves the ProgID to a CLSID through the default value of its CLSID subkey. The
            // LocalServer32 default value is then read as the server executable, with surrounding
            // quotes removed before the existence check.
            using var clsidKey = Registry.ClassesRoot.OpenSubKey(progId + @"\CLSID");
            var clsid = clsidKey?.GetValue(null) as string;
            if (clsid == null) continue;

            using var serverKey = Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid}\LocalServer32");
            var serverPath = serverKey?.GetValue(null) as string;

            if (!string.IsNullOrEmpty(serverPath) && File.Exists(serverPath.Trim('"')))
            {
                serverPath = serverPath.Trim('"');
                var dir = Path.GetDirectoryName(serverPath);
                // The version is taken from the server's folder path, so a folder like '...\App
                // 22' keys the entry as '22'.
                var version = ExtractMajorVersion(dir!);
                results.TryAdd(version, new DetectedSoftware
                {
                    Name = SoftwareName,
                    Version = version,
                    InstallPath = dir!,
                    ExecutablePath = serverPath
                });
            }
        }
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

            // Only folders that contain one of the known executables are reported here.
            foreach (var dir in Directory.GetDirectories(root, "ETABS*"))
            {
                var version = ExtractMajorVersion(Path.GetFileName(dir));
                var exe = FindEtabsExe(dir);
                if (exe != null)
                {
                    results.TryAdd(version, new DetectedSoftware
                    {
                        Name = "ETABS",
                        Version = version,
                        InstallPath = dir,
                        ExecutablePath = exe
                    });
                }
            }
        }
    }

    private static string? FindEtabsExe(string dir)
    {
        // Order matters: the first listed name that exists is returned, else null.
        var candidates = new[] { "ETABS.exe", "ETABSv1.exe" };
        return candidates.Select(c => Path.Combine(dir, c)).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Splits on spaces, dashes, underscores and slashes, strips a leading v, cuts at the first
    /// dot, and returns the first part that parses to a number from 9 through 99. For example,
    /// 'v20.1.0' gives '20', while a part like '(x86)' fails to parse. When no part qualifies, the
    /// whole input becomes the key.
    /// </summary>
    private static string ExtractMajorVersion(string input)
    {
        var parts = input.Split(' ', '-', '_', '\\', '/');
        foreach (var part in parts)
        {
            var cleaned = part.TrimStart('v', 'V');
            var dotIndex = cleaned.IndexOf('.');
            if (dotIndex > 0) cleaned = cleaned[..dotIndex];

            if (int.TryParse(cleaned, out var num) && num is >= 9 and <= 99)
                return num.ToString();
        }
        return input;
    }
}
