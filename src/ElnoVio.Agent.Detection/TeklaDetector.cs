/*
 * Finds installed Tekla Structures versions on the machine and flags which of them are running.
 * Detect first reads the registry, then scans fixed install folders, collecting both into one
 * dictionary keyed by version. Because entries are added with TryAdd, a version already found in
 * the registry keeps its registry data. Running TeklaStructures processes are then matched by
 * version: a matching entry is marked running, and a running process with no matching entry is
 * appended as its own result.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElnoVio.Agent.Detection;

public sealed class TeklaDetector : ISoftwareDetector
{
    private readonly ILogger<TeklaDetector> _logger;

    public TeklaDetector(ILogger<TeklaDetector> logger)
    {
        _logger = logger;
    }

    public string SoftwareName => "Tekla";

    public IReadOnlyList<DetectedSoftware> Detect()
    {
        // Version keys are compared case-insensitively, and the first source to add a version
        // keeps it.
        var results = new Dictionary<string, DetectedSoftware>(StringComparer.OrdinalIgnoreCase);

        // Each source has its own try block, so a failure is only logged at debug level and the
        // other source still runs.
        try { DetectFromRegistry(results); }
        catch (Exception ex) { _logger.LogDebug(ex, "Registry detection failed for Tekla"); }

        try { DetectFromInstallDirectories(results); }
        catch (Exception ex) { _logger.LogDebug(ex, "Directory detection failed for Tekla"); }

        var runningInstalls = GetRunningInstalls();
        var runningVersions = runningInstalls.Select(r => r.Version).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var final = new List<DetectedSoftware>();
        foreach (var kvp in results)
        {
            var item = kvp.Value;
            // Matching uses the dictionary key, which is the same string stored as the item's
            // Version.
            if (runningVersions.Contains(kvp.Key))
                item = item with { IsRunning = true };
            final.Add(item);
        }

        // Running installations whose version may not come from registry
        foreach (var r in runningInstalls)
        {
            // This check runs against the combined list, so two running processes with the same
            // version add only one entry.
            if (!final.Any(f => f.Version.Equals(r.Version, StringComparison.OrdinalIgnoreCase)))
                final.Add(r);
        }

        _logger.LogInformation("Tekla detection: found {Count} installation(s), {Running} running", final.Count, final.Count(f => f.IsRunning));
        return final;
    }

    private void DetectFromRegistry(Dictionary<string, DetectedSoftware> results)
    {
        string[] paths = ["SOFTWARE\\Trimble\\Tekla Structures", "SOFTWARE\\Tekla\\Structures"];

        // Both views are read so that 64-bit and 32-bit registrations are found. A version seen in
        // both is kept once by TryAdd.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            foreach (var path in paths)
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = baseKey.OpenSubKey(path);
                if (key == null) continue;

                foreach (var sub in key.GetSubKeyNames())
                {
                    using var versionKey = key.OpenSubKey(sub);
                    if (versionKey == null) continue;

                    string? installDir = null;
                    using (var setupKey = versionKey.OpenSubKey("setup"))
                    {
                        var mainDir = setupKey?.GetValue("MainDir") as string;
                        // When the setup key has no TSVersionDir, the version subkey name is used
                        // as the folder under MainDir.
                        var tsVersionDir = setupKey?.GetValue("TSVersionDir") as string ?? sub;
                        if (!string.IsNullOrEmpty(mainDir))
                            installDir = Path.Combine(mainDir, tsVersionDir);
                    }

                    // These are fallbacks used only when setup/MainDir gave no folder. Entries
                    // whose folder does not exist on disk are dropped.
                    installDir ??= versionKey.GetValue("InstallDir") as string ?? versionKey.GetValue("Path") as string;
                    if (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir)) continue;

                    var version = ExtractVersion(sub);
                    results.TryAdd(version, new DetectedSoftware
                    {
                        Name = "Tekla",
                        Version = version,
                        InstallPath = installDir,
                        ExecutablePath = FindTeklaExe(installDir),
                    });
                }
            }
        }
    }

    private void DetectFromInstallDirectories(Dictionary<string, DetectedSoftware> results)
    {
        string[] dirs = ["C:\\TeklaStructures", "C:\\Program Files\\Tekla Structures", "C:\\Program Files\\Trimble\\Tekla Structures"];

        foreach (var dir in dirs)
        {
            if (!Directory.Exists(dir)) continue;

            foreach (var sub in Directory.GetDirectories(dir))
            {
                var version = ExtractVersion(Path.GetFileName(sub));
                if (string.IsNullOrEmpty(version)) continue;

                var exePath = FindTeklaExe(sub);
                // A folder counts as an install only if it holds the executable or at least one
                // DLL.
                if (exePath == null && Directory.GetFiles(sub, "*.dll").Length == 0) continue;

                results.TryAdd(version, new DetectedSoftware
                {
                    Name = "Tekla",
                    Version = version,
                    InstallPath = sub,
                    ExecutablePath = exePath,
                });
            }
        }
    }

    private static string? FindTeklaExe(string installDir)
    {
        string[] candidates = [
            Path.Combine(installDir, "bin", "TeklaStructures.exe"),
            Path.Combine(installDir, "TeklaStructures.exe"),
            Path.Combine(installDir, "nt", "bin", "TeklaStructures.exe"),
        ];
        // Candidates are checked in order, and the first file that exists wins; otherwise the
        // result is null.
        return candidates.FirstOrDefault(File.Exists);
    }

    private static List<DetectedSoftware> GetRunningInstalls()
    {
        var results = new List<DetectedSoftware>();
        try
        {
            foreach (var proc in System.Diagnostics.Process.GetProcessesByName("TeklaStructures"))
            {
                using (proc)
                {
                    try
                    {
                        // Reading MainModule can throw for some processes. The inner catch skips
                        // only that process, and each process object is disposed.
                        var path = proc.MainModule?.FileName;
                        if (path == null) continue;
                        var version = ExtractVersionFromPath(path);
                        if (version == null) continue;
                        results.Add(new DetectedSoftware
                        {
                            Name = "Tekla",
                            Version = version,
                            InstallPath = Path.GetDirectoryName(path) ?? "",
                            ExecutablePath = path,
                            IsRunning = true,
                        });
                    }
                    catch { }
                }
            }
        }
        catch { }
        return results;
    }

    private static string ExtractVersion(string input)
    {
        // Takes the first four digits anywhere in the text, so "2023.0" gives "2023". With fewer
        // than four digits the input is returned unchanged, so "v21" stays "v21".
        var digits = new string(input.Where(char.IsDigit).Take(4).ToArray());
        return digits.Length >= 4 ? digits : input;
    }

    private static string? ExtractVersionFromPath(string exePath)
    {
        foreach (var part in exePath.Split(Path.DirectorySeparatorChar))
        {
            var v = ExtractVersion(part);
            // Returns the first path segment that gives four digits in 2015–2035. For ...\Tekla
            // Structures\2023.0\bin\TeklaStructures.exe, "2023.0" yields 2023; "bin" is returned
            // unchanged by ExtractVersion, is only three characters long, and is skipped.
            if (v.Length == 4 && int.TryParse(v, out var year) && year >= 2015 && year <= 2035)
                return v;
        }
        return null;
    }
}
