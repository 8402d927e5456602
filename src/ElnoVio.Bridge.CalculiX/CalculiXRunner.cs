using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ElnoVio.Agent.Contracts.BIM;
using ElnoVio.Agent.Contracts.Simulation;
using Microsoft.Extensions.Logging;

namespace ElnoVio.Bridge.CalculiX;

/// <summary>
/// Handles the full CalculiX ccx.exe lifecycle:
///   1. Reconstructs a canonical .inp file from SimulationJobRequest
///   2. Launches ccx.exe in a sandboxed temp directory
///   3. Streams live log lines to the progress callback
///   4. Parses the .frd output file for nodal displacements and stress fields
/// </summary>
public sealed class CalculiXRunner
{
    private static readonly string[] KnownPaths =
    {
        @"C:\Program Files\CalculiX",
        @"C:\CalculiX"
    };

    private readonly string? _ccxPathOverride;
    private readonly ILogger<CalculiXRunner> _logger;

    /// <summary>
    /// Gmsh local runner for mesh generation.
    /// </summary>
    private readonly GmshRunner _gmsh;

    /// <summary>Resolved absolute path to ccx.exe, or null if not found.</summary>
    private string? _resolvedCcxPath;

    public CalculiXRunner(string? ccxPathOverride, ILogger<CalculiXRunner> logger)
    {
        _ccxPathOverride = ccxPathOverride;
        _logger          = logger;
        _resolvedCcxPath = ResolveCcxPath();

        _gmsh = new GmshRunner(
            installDir:     null,
            logger:         Microsoft.Extensions.Logging.Abstractions.NullLogger<GmshRunner>.Instance);
    }

    // ── Public API ─────────────────────────────────────────────────────────────

    /// <summary>Returns true if ccx.exe was found and is executable.</summary>
    public bool IsAvailable() =>
        _resolvedCcxPath != null && File.Exists(_resolvedCcxPath);

    /// <summary>
    /// Run a full CalculiX FEA analysis for the given <see cref="SimulationJobRequest"/>.
    /// Progress is reported as (0–100, statusText) — 0 = starting, 100 = complete.
    /// </summary>
    public async Task<SimulationResult> RunAnalysisAsync(
        string jobId,
        SimulationJobRequest jobRequest,
        IProgress<(double percent, string status)>? progress,
        CancellationToken ct)
    {
        var ccx = _resolvedCcxPath ?? ResolveCcxPath();
        if (ccx == null)
            return Fail("ccx.exe not found. Install CalculiX or set Agent:CalculiXPath in appsettings.json.");

        // ── 1. Prepare sandboxed workspace ───────────────────────────────────
        var workspacePath = string.IsNullOrWhiteSpace(jobRequest.WorkspacePath)
            ? Path.Combine(Path.GetTempPath(), "elnovio-calculix", jobId)
            : jobRequest.WorkspacePath;

        Directory.CreateDirectory(workspacePath);

        // ── 2. Build .inp file ───────────────────────────────────────────────
        string inputFile = Path.Combine(workspacePath, jobId + ".inp");
        string inpContent = await BuildInpFileAsync(jobRequest, workspacePath, progress, ct);
        await File.WriteAllTextAsync(inputFile, inpContent, Encoding.ASCII, ct);
        _logger.LogDebug("Wrote CalculiX input to {Path}", inputFile);

        progress?.Report((10.0, "Input file written"));

        // ── 3. Launch ccx.exe ─────────────────────────────────────────────────
        var jobName = Path.GetFileNameWithoutExtension(inputFile);
        var logBuilder = new StringBuilder();

        // Seed log with diagnostic info visible in the viewer's log panel
        logBuilder.AppendLine($"[WORKSPACE] {workspacePath}");
        logBuilder.AppendLine($"[INP FILE]  {inputFile}  ({inpContent.Length} chars)");
        logBuilder.AppendLine("[INP PREVIEW — first 80 lines]");
        foreach (var inpLine in inpContent.Split('\n').Take(80))
            logBuilder.AppendLine(inpLine.TrimEnd());
        logBuilder.AppendLine("... [end preview]");
        logBuilder.AppendLine();

        var proc = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName               = ccx,
                ArgumentList           = { jobName },
                WorkingDirectory       = workspacePath,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
                CreateNoWindow         = true
            },
            EnableRaisingEvents = true
        };

        string solverLog;
        try
        {
            var iterationRegex = new Regex(@"(?:increment|iteration)\s+(\d+)",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
            var lineBuffer = new List<string>();

            proc.OutputDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                // Both streams' handlers append to the log from their own threads.
                lock (logBuilder) logBuilder.AppendLine(e.Data);
                lineBuffer.Add(e.Data);
                if (iterationRegex.IsMatch(e.Data))
                {
                    // The solver's share runs from 30 up to 60, where parsing takes over.
                    int pct = Math.Min(60, 30 + lineBuffer.Count);
                    progress?.Report((pct, e.Data.Trim()));
                }
            };

            proc.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                    lock (logBuilder) logBuilder.AppendLine("[ERR] " + e.Data);
            };

            _logger.LogInformation("Launching ccx.exe job={JobId} in {Dir}", jobId, workspacePath);
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            progress?.Report((30.0, "ccx.exe started"));

            try
            {
                await proc.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { /* best effort */ }
                throw;
            }

            lock (logBuilder) solverLog = logBuilder.ToString();
            _logger.LogInformation(
                "ccx.exe exited with code {Code} for job {JobId}", proc.ExitCode, jobId);

            if (proc.ExitCode != 0)
            {
                return new SimulationResult
                {
                    Success   = false,
                    Error     = $"ccx.exe exited with code {proc.ExitCode}",
                    SolverLog = solverLog
                };
            }

            // ── 4. Parse .frd output ─────────────────────────────────────────────
            progress?.Report((60.0, "Parsing .frd output"));

            string frdPath = Path.Combine(workspacePath, jobName + ".frd");
            if (!File.Exists(frdPath))
            {
                return new SimulationResult
                {
                    Success   = false,
                    Error     = ".frd output file not found at " + frdPath,
                    SolverLog = solverLog
                };
            }

            var (nodeCoordinates, displacements, stressResults, elements) =
                await ParseFrdAsync(frdPath, progress, ct);

            progress?.Report((100.0, "Parsing complete"));

            return new SimulationResult
            {
                Success          = true,
                NodeCoordinates  = nodeCoordinates,
                NodalDisplacements = displacements,
                StressResults    = stressResults,
                Elements         = elements,
                SolverLog        = solverLog
            };
        }
        finally
        {
            proc?.Dispose();
        }
    }

    // ── Private: .inp generation ──────────────────────────────────────────────

    private async Task<string> BuildInpFileAsync(
        SimulationJobRequest req,
        string workspacePath,
        IProgress<(double percent, string status)>? progress,
        CancellationToken ct)
    {
        if (req.BoundaryConditions.ValueKind != JsonValueKind.Object)
            return FallbackInp(req);

        // ── Priority 1: gmshGeoContent → run Gmsh locally ────────────────────
        if (req.BoundaryConditions.TryGetProperty("gmshGeoContent", out var geoEl)
            && geoEl.ValueKind == JsonValueKind.String)
        {
            var geoContent = geoEl.GetString() ?? string.Empty;
            var maxX = req.BoundaryConditions.TryGetProperty("gmshMaxX", out var mxEl)
                ? mxEl.GetDouble() : 500.0;
            var totalY = req.BoundaryConditions.TryGetProperty("gmshTotalForceY", out var fyEl)
                ? fyEl.GetDouble() : -90000.0;

            if (!_gmsh.IsAvailable())
            {
                _logger.LogWarning("Gmsh not available — falling back to inpContent if present");
            }
            else
            {
                progress?.Report((5.0, "Pornire Gmsh (generare mesh)…"));
                var inpFromGmsh = await _gmsh.GenerateInpAsync(
                    geoContent, workspacePath, maxX, totalY, progress, ct);
                if (inpFromGmsh is not null)
                {
                    _logger.LogInformation("Using Gmsh-generated mesh ({Len} chars)", inpFromGmsh.Length);
                    return inpFromGmsh;
                }
                _logger.LogWarning("Gmsh mesh generation failed — falling back to inpContent");
            }
        }

        // ── Priority 2: inpContent ───────────────────────────────────────────
        if (req.BoundaryConditions.TryGetProperty("inpContent", out var inpEl)
            && inpEl.ValueKind == JsonValueKind.String)
        {
            return inpEl.GetString() ?? string.Empty;
        }

        return FallbackInp(req);
    }

    /// <summary>
    /// Minimal fallback: just the mesh + analysis type. No load/BC cards.
    /// </summary>
    private static string FallbackInp(SimulationJobRequest req)
    {
        var sb = new StringBuilder();
        sb.AppendLine("** Generated by ElnoVio.Bridge.CalculiX");
        sb.AppendLine(req.MeshJson); // should already be .inp text

        sb.AppendLine("*STEP");
        sb.AppendLine(req.AnalysisType == AnalysisType.Frequency
            ? "*FREQUENCY"
            : "*STATIC");
        sb.AppendLine("*END STEP");
        return sb.ToString();
    }

    // ── Private: .frd parsing ────────────────────────────────────────────────

    /// <summary>
    /// Parses a CalculiX .frd file into node coordinates, displacements, stresses, and elements.
    /// <para>
    /// .frd format notes:
    /// - Lines starting with " -4 mark a result block start (DISP or STRESS field).
    /// - Lines starting with "-1" contain node data: node-ID + x y z (or u x u y u z etc.).
    /// - We track whether the current block is a displacement or stress block.
    /// </para>
    /// </summary>
    private async Task<(
        Dictionary<string, Point3D> coordinates,
        Dictionary<string, Point3D> displacements,
        JsonElement stress,
        Dictionary<string, string[]> elements)>
    ParseFrdAsync(
        string frdPath,
        IProgress<(double percent, string status)>? progress,
        CancellationToken ct)
    {
        // PARSER SHAPE: stateful pass over lines.
        //   - "    2" block marker → node coordinate block
        //   - "    3" block marker → element block ("-1" = element label, "-2" = node IDs)
        //   - "-4" with DISP → next "-1" lines are node displacements
        //   - "-4" with STRESS / TOSTRAIN → next "-1" lines are stress components
        //   - "-3" → end of current block
        //   - Numeric fields are fixed-width (12 chars) starting at column 13.

        var coordinates    = new Dictionary<string, Point3D>();
        var displacements  = new Dictionary<string, Point3D>();
        var stressList     = new List<object>();
        var elements       = new Dictionary<string, string[]>();

        string[] lines;
        try
        {
            lines = await File.ReadAllLinesAsync(frdPath, Encoding.ASCII, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to read .frd file {Path}", frdPath);
            throw;
        }

        // State machine
        bool inNodeCoordBlock = false;
        bool inElementBlock   = false;
        bool inDispBlock      = false;
        bool inStressBlock    = false;
        string? currentElementLabel = null;
        var elementNodes      = new List<string>();

        int totalLines = lines.Length;

        for (int li = 0; li < lines.Length; li++)
        {
            ct.ThrowIfCancellationRequested();
            var line = lines[li];
            if (line.Length < 2) continue;

            if (line.Length >= 5 && line[0] == ' ' && line[1] == ' ' && line[2] == ' '
                && line[3] == ' ' && line[4] == '2')
            {
                // Node coordinate block starts.
                inNodeCoordBlock = true;
                inElementBlock   = false;
                inDispBlock      = false;
                inStressBlock    = false;
                continue;
            }

            if (line.Length >= 5 && line[0] == ' ' && line[1] == ' ' && line[2] == ' '
                && line[3] == ' ' && line[4] == '3')
            {
                // Element block starts.
                inNodeCoordBlock = false;
                inElementBlock   = true;
                inDispBlock      = false;
                inStressBlock    = false;
                currentElementLabel = null;
                elementNodes.Clear();
                continue;
            }

            var trimmed = line.TrimStart();
            var prefix2 = trimmed.Length >= 2 ? trimmed[..2] : trimmed;

            // " -4 " line: starts a footer/descriptor block for the next data block.
            // " -4  DISP  ..."  → displacement coming
            // " -4  STRESS"      → stress coming
            if (prefix2 == "-4")
            {
                // First: flush any accumulating element from the previous element block.
                FlushElement(currentElementLabel, elementNodes, elements);
                currentElementLabel = null;
                elementNodes.Clear();

                inNodeCoordBlock = false;
                inElementBlock = false;
                inDispBlock = line.Contains("DISP", StringComparison.OrdinalIgnoreCase);
                inStressBlock = line.Contains("STRESS", StringComparison.OrdinalIgnoreCase) ||
                                line.Contains("TOSTRAIN", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            // " -3" line: end of current block.
            if (prefix2 == "-3")
            {
                FlushElement(currentElementLabel, elementNodes, elements);
                currentElementLabel = null;
                elementNodes.Clear();
                inDispBlock = false;
                inStressBlock = false;
                inElementBlock = false;
                inNodeCoordBlock = false;
                continue;
            }

            // " -2" continuation line (node IDs for current element)
            if (prefix2 == "-2" && inElementBlock && line.Length > 3)
            {
                // Fixed-width node ID fields, 10 chars each, from column 3.
                const int w = 10;
                for (int c = 3; c + w <= line.Length; c += w)
                {
                    var field = line.Substring(c, w).Trim();
                    if (!string.IsNullOrEmpty(field))
                        elementNodes.Add(field);
                }
                continue;
            }

            // " -5" line: descriptor name, skip
            if (prefix2 == "-5")
                continue;

            if (!(trimmed.Length <= 2 || trimmed.StartsWith("-1 ") ||
                  trimmed.StartsWith("-3") || trimmed.StartsWith("-4") ||
                  trimmed.StartsWith("-5") || trimmed[0] != '-'))
            {
                continue;
            }

            // ── " -1" data line ──
            // Values run together at fixed columns (13-24, 25-36, 37-48, ...),
            // so they are read by position, not by whitespace split.
            if (prefix2 == "-1" && line.Length >= 13)
            {
                var nodeId = line.Substring(3, 10).Trim();
                if (string.IsNullOrEmpty(nodeId)) continue;

                // In an element block the " -1" line introduces a new element.
                if (inElementBlock)
                {
                    FlushElement(currentElementLabel, elementNodes, elements);
                    currentElementLabel = nodeId;
                    elementNodes.Clear();
                    continue;
                }

                if ((inNodeCoordBlock || inDispBlock) && line.Length >= 49)
                {
                    // 3 floats at fixed columns 13-24, 25-36, 37-48 (zero-indexed)
                    if (!TryParseFixedDouble(line, 13, out var v0) ||
                        !TryParseFixedDouble(line, 25, out var v1) ||
                        !TryParseFixedDouble(line, 37, out var v2))
                        continue;

                    if (inNodeCoordBlock)
                    {
                        coordinates[nodeId] = new Point3D(v0, v1, v2);
                    }
                    else
                    {
                        displacements[nodeId] = new Point3D(v0, v1, v2);
                    }
                }
                else if (inStressBlock && line.Length >= 85)
                {
                    // Stress block: 1 node ID + 6 stress components, 12 chars each
                    // at columns 13-24, 25-36, 37-48, 49-60, 61-72, 73-84.
                    var sxx = ParseFixedDouble(line, 13);
                    var syy = ParseFixedDouble(line, 25);
                    var szz = ParseFixedDouble(line, 37);
                    var sxy = ParseFixedDouble(line, 49);
                    var syz = ParseFixedDouble(line, 61);
                    var szx = ParseFixedDouble(line, 73);

                    stressList.Add(new
                    {
                        nodeId = nodeId,
                        sxx, syy, szz, sxy, syz, szx
                    });
                }
            }

            // Report progress periodically (every 5000 lines)
            if (li % 5000 == 0 && totalLines > 0)
            {
                double pct = 60.0 + ((double)li / totalLines) * 30.0;
                progress?.Report((pct, $"Parsed {li}/{totalLines} lines"));
            }
        }

        // Serialise stress list to JsonElement
        var stressJson = JsonSerializer.SerializeToElement(stressList);

        _logger.LogInformation(
            "Parsed {Coords} nodes, {Disp} displacements, {Stress} stress entries, {Elem} elements",
            coordinates.Count, displacements.Count, stressList.Count, elements.Count);

        return (coordinates, displacements, stressJson, elements);
    }

    /// <summary>Saves accumulated element node IDs to the elements dictionary.</summary>
    private static void FlushElement(
        string? label,
        List<string> nodes,
        Dictionary<string, string[]> dict)
    {
        if (label is not null && nodes.Count > 0)
            dict[label] = nodes.ToArray();
    }

    /// <summary>
    /// Tries to parse a double from the given array at index; returns false on error.
    /// </summary>
    private static bool TryParseDouble(string[] parts, int index, out double value)
    {
        value = 0.0;
        if (index >= parts.Length) return false;
        return double.TryParse(parts[index],
            NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    // ── Private: path discovery ───────────────────────────────────────────────

    private string? ResolveCcxPath()
    {
        // Explicit override wins
        if (!string.IsNullOrWhiteSpace(_ccxPathOverride) && File.Exists(_ccxPathOverride))
            return _ccxPathOverride;

        // Existing known CalculiX paths
        foreach (var basePath in KnownPaths)
        {
            if (!Directory.Exists(basePath)) continue;
            foreach (var sub in Directory.GetDirectories(basePath, "*", SearchOption.TopDirectoryOnly))
            {
                var candidate = Path.Combine(sub, "ccx.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            var direct = Path.Combine(basePath, "ccx.exe");
            if (File.Exists(direct))
            {
                return direct;
            }
        }

        // PATH search
        var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var p in pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(p.Trim(), "ccx.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        _logger.LogWarning("ccx.exe not found in known paths or PATH");
        return null;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static double ParseDouble(string[] parts, int index) =>
        (index < parts.Length &&
         double.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            ? v : 0.0;

    /// <summary>
    /// Parses a single .frd numeric field at the given fixed column position.
    /// Returns 0 with success=false if the position is beyond line length or
    /// the content is not parseable as a number.
    /// </summary>
    private static bool TryParseFixedDouble(string line, int start, out double value)
    {
        value = 0.0;
        if (start + 12 > line.Length) return false;
        var span = line.Substring(start, 12).Trim();
        return double.TryParse(span, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Read a single .frd numeric field as a double; 0 if it cannot be parsed.
    /// </summary>
    private static double ParseFixedDouble(string line, int start)
    {
        TryParseFixedDouble(line, start, out var v);
        return v;
    }

    private static SimulationResult Fail(string error) =>
        new() { Success = false, Error = error };
}
