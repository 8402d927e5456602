/*
 * Finds copies of the solver executable ccx.exe and reports each one with a version read from the
 * program's own output. Detect consumes the paths that FindCandidates yields lazily: for each
 * fixed root, its subfolders and then the root itself, and after the roots every PATH folder. For
 * each hit it calls TryGetVersion, which launches the executable and parses what it prints.
 * Nothing is cached, so every Detect call repeats the file checks and starts each found executable
 * again.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ElnoVio.Agent.Detection;

public sealed class CalculiXDetector : ISoftwareDetector
{
    /// <summary>
    /// Fixed install roots, searched before PATH; each is checked for ccx.exe one folder deep and
    /// at its top level.
    /// </summary>
    private static readonly string[] KnownRoots =
    [
        @"C:\Program Files\CalculiX",
        @"C:\CalculiX"
    ];

    private readonly ILogger<CalculiXDetector> _logger;

    public CalculiXDetector(ILogger<CalculiXDetector> logger)
    {
        _logger = logger;
    }

    public string SoftwareName => "CalculiX";

    /// <summary>
    /// Returns one entry per candidate path in search order, or an empty list when nothing was
    /// found. IsRunning is always false because no process list is consulted.
    /// </summary>
    public IReadOnlyList<DetectedSoftware> Detect()
    {
        var results = new List<DetectedSoftware>();

        foreach (var candidate in FindCandidates())
        {
            if (File.Exists(candidate))
            {
                var version = TryGetVersion(candidate);
                results.Add(new DetectedSoftware
                {
                    Name = SoftwareName,
                    Version = version ?? "unknown",
                    InstallPath = Path.GetDirectoryName(candidate) ?? string.Empty,
                    ExecutablePath = candidate,
                    IsRunning = false
                });

                _logger.LogDebug("CalculiX detected at {Path} (version {Version})", candidate, version);
            }
        }

        return results;
    }

    private static IEnumerable<string> FindCandidates()
    {
        foreach (var root in KnownRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (var subdir in Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly))
            {
                var candidate = Path.Combine(subdir, "ccx.exe");
                if (File.Exists(candidate))
                {
                    yield return candidate;
                }
            }

            var direct = Path.Combine(root, "ccx.exe");
            if (File.Exists(direct))
            {
                yield return direct;
            }
        }

        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // PATH is split on the platform separator with empty entries dropped, and each entry is
        // trimmed, so a value like 'C:\a; C:\b' yields two folders.
        foreach (var entry in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(entry.Trim(), "ccx.exe");
            if (File.Exists(candidate))
            {
                yield return candidate;
            }
        }
    }

    private string? TryGetVersion(string exePath)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "--version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            // Runs the executable with --version. Any failure to start or read it goes to the
            // catch and returns null, which Detect reports as "unknown". Both streams are read
            // while it runs, and one still running after 3 seconds is killed.
            process.Start();
            // Both reads start before the wait, so a child that fills an output pipe cannot stall
            // WaitForExit.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(3000)) process.Kill();

            // Result blocks until each stream closes. Stdout is placed before stderr, so a marker
            // printed to stdout is found first.
            var combined = (stdout.Result + stderr.Result).Trim();

            const string marker = "Version ";
            // Takes the token after the first case-insensitive 'Version '. For output 'x Version
            // 2.21, y' the rest is '2.21, y', the comma sits at index 4, and '2.21' is returned.
            // With no separator after the number, the whole rest is returned.
            var idx = combined.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                var start = idx + marker.Length;
                var rest = combined[start..];
                var comma = rest.IndexOfAny([',', ' ', '\n', '\r']);
                return comma > 0 ? rest[..comma] : rest;
            }

            // Without the marker, the first trimmed line of output stands in as the version; empty
            // output yields null.
            return combined.Length > 0 ? combined.Split('\n')[0].Trim() : null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not determine CalculiX version from {Path}", exePath);
            return null;
        }
    }
}
