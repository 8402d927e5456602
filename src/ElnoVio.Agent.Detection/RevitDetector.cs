/*
 * Lists installations of one design program by year, first from the registry and then from running
 * processes, and marks any copy that is running. Entries share a dictionary keyed
 * case-insensitively by the year string. A process whose year already came from the registry
 * therefore only sets IsRunning on that entry, and the registry install path is kept. Errors in
 * either stage are swallowed, so detection still returns whatever it found.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ElnoVio.Agent.Detection;

public sealed class RevitDetector : ISoftwareDetector
{
    private readonly ILogger<RevitDetector> _logger;

    public RevitDetector(ILogger<RevitDetector> logger)
    {
        _logger = logger;
    }

    public string SoftwareName => "Revit";

    public IReadOnlyList<DetectedSoftware> Detect()
    {
        var results = new Dictionary<string, DetectedSoftware>(StringComparer.OrdinalIgnoreCase);

        // 1. Scan registry
        try
        {
            using var revitKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\Revit");
            if (revitKey != null)
            {
                // The registry holds product subkeys, each with version subkeys. The year comes
                // from the product subkey name, so several version subkeys under one product
                // collapse into the first one that has an existing InstallationLocation.
                foreach (var subKeyName in revitKey.GetSubKeyNames())
                {
                    using var productKey = revitKey.OpenSubKey(subKeyName);
                    if (productKey == null) continue;

                    foreach (var versionKeyName in productKey.GetSubKeyNames())
                    {
                        using var versionKey = productKey.OpenSubKey(versionKeyName);
                        var installLoc = versionKey?.GetValue("InstallationLocation") as string;

                        if (!string.IsNullOrEmpty(installLoc) && Directory.Exists(installLoc))
                        {
                            var year = ExtractYear(subKeyName);
                            // ExecutablePath stays null when the expected executable is missing
                            // from the folder, but the install is still listed.
                            var revitExe = Path.Combine(installLoc, "Revit.exe");
                            results.TryAdd(year, new DetectedSoftware
                            {
                                Name = SoftwareName,
                                Version = year,
                                InstallPath = installLoc,
                                ExecutablePath = File.Exists(revitExe) ? revitExe : null
                            });
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Registry detection failed for Revit");
        }

        // 2. Check running Revit processes
        try
        {
            var processes = Process.GetProcessesByName("Revit");
            foreach (var proc in processes)
            {
                try
                {
                    // Reading MainModule can throw for processes this one may not inspect; the
                    // inner catch skips just that process.
                    var exePath = proc.MainModule?.FileName;
                    if (exePath != null)
                    {
                        var dir = Path.GetDirectoryName(exePath);
                        var year = ExtractYear(dir!);
                        if (!results.ContainsKey(year))
                        {
                            results[year] = new DetectedSoftware
                            {
                                Name = SoftwareName,
                                Version = year,
                                InstallPath = dir!,
                                ExecutablePath = exePath,
                                IsRunning = true
                            };
                        }
                        else
                        {
                            // Records are immutable, so a copy with IsRunning set replaces the
                            // stored entry.
                            results[year] = results[year] with { IsRunning = true };
                        }
                    }
                }
                catch
                {
                    // Access denied on some processes
                }
                finally
                {
                    proc.Dispose();
                }
            }
        }
        catch
        {
        }

        _logger.LogInformation("Revit detection: found {Count} installations", results.Count);

        return results.Values.ToList();
    }

    private static string ExtractYear(string input)
    {
        // Extract 4-digit year (2015-2035) from input
        var match = "";
        // Slides a four-digit window and returns the first run in range; in '12024' the window
        // '1202' is rejected and '2024' is returned. Inputs shorter than four characters, or with
        // no such run, come back unchanged and become the key.
        for (var i = 0; i < input.Length - 3; i++)
        {
            if (char.IsDigit(input[i]) && char.IsDigit(input[i + 1])
                && char.IsDigit(input[i + 2]) && char.IsDigit(input[i + 3]))
            {
                match = input.Substring(i, 4);
                if (int.TryParse(match, out var year) && year is >= 2015 and <= 2035)
                {
                    return match;
                }
            }
        }

        return input; // fallback
    }
}
