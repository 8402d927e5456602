/*
 * Writes the given .geo text to mesh.geo in the workspace, runs gmsh there to produce a 3D mesh in
 * .inp form, then rewrites that mesh as a complete CalculiX deck. Only node lines and lines under
 * C3D element blocks are kept. Nodes at x = 0 form the FIXED set, clamped in all three directions,
 * and nodes at x = maxX share the total Y force equally. gmsh is looked for first in the
 * configured install folder, then along PATH. A failed run or an unusable mesh gives null, while
 * cancellation stops gmsh and is passed on to the caller.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace ElnoVio.Bridge.CalculiX;

/// <summary>
/// Meshes a Gmsh .geo geometry with the local gmsh program and turns the mesh into a CalculiX
/// input deck: the solid elements, the x = 0 face fixed, the total Y force spread over the nodes
/// at x = maxX, a linear-elastic steel and a static step writing displacements and stresses.
/// </summary>
public sealed class GmshRunner
{
    /// <summary>
    /// Absolute distance within which a node's x counts as 0 or as maxX; nodes outside both bands
    /// get neither support nor load.
    /// </summary>
    private const double Tolerance = 1e-6;

    private readonly string? _installDir;
    private readonly ILogger<GmshRunner> _logger;

    public GmshRunner(string? installDir, ILogger<GmshRunner> logger)
    {
        _installDir = installDir;
        _logger = logger;
    }

    /// <summary>Returns true if a gmsh executable was found.</summary>
    public bool IsAvailable() => ResolveGmshPath() != null;

    /// <summary>
    /// Meshes <paramref name="geoContent"/> in <paramref name="workspacePath"/> and returns the .inp
    /// text, or null when gmsh fails or the mesh has no solid elements.
    /// </summary>
    public async Task<string?> GenerateInpAsync(
        string geoContent,
        string workspacePath,
        double maxX,
        double totalForceY,
        IProgress<(double percent, string status)>? progress,
        CancellationToken ct)
    {
        var gmsh = ResolveGmshPath();
        if (gmsh == null) return null;

        Directory.CreateDirectory(workspacePath);
        var geoPath = Path.Combine(workspacePath, "mesh.geo");
        var meshPath = Path.Combine(workspacePath, "mesh.inp");
        File.WriteAllText(geoPath, geoContent);

        // -3 meshes in three dimensions and -o names the output; the relative file names resolve
        // because the working directory is the workspace.
        using var proc = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = gmsh,
                Arguments = "\"mesh.geo\" -3 -format inp -o \"mesh.inp\"",
                WorkingDirectory = workspacePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        proc.Start();
        // Both streams are drained while gmsh runs, so a full pipe buffer cannot stall it; they
        // are awaited only after it exits.
        var output = proc.StandardOutput.ReadToEndAsync();
        var error = proc.StandardError.ReadToEndAsync();
        try
        {
            await proc.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(); } catch { /* best effort */ }
            // The cancellation still reaches the caller once gmsh has been stopped.
            throw;
        }
        _logger.LogDebug("gmsh output: {Output}{Error}", await output, await error);

        // Both the exit code and the output file are checked, so a zero exit with no mesh file
        // also gives null.
        if (proc.ExitCode != 0 || !File.Exists(meshPath))
        {
            _logger.LogWarning("gmsh exited with code {Code}", proc.ExitCode);
            return null;
        }
        progress?.Report((8.0, "Mesh generat"));

        return BuildInp(File.ReadAllLines(meshPath), maxX, totalForceY);
    }

    /// <summary>Keeps the nodes and solid (C3D*) elements of a gmsh .inp and adds the analysis cards.</summary>
    private string? BuildInp(string[] meshLines, double maxX, double totalForceY)
    {
        var nodes = new StringBuilder();
        var elements = new StringBuilder();
        var elementLines = 0;
        var fixedNodes = new List<string>();
        var loadedNodes = new List<string>();
        string? section = null;

        foreach (var raw in meshLines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("**")) continue;
            if (line.StartsWith("*"))
            {
                var upper = line.ToUpperInvariant();
                // Every header resets the section, so lines under any other card, such as
                // non-solid element blocks or sets, are dropped until the next *NODE or C3D
                // element header.
                section = upper.StartsWith("*NODE") ? "node"
                    : upper.StartsWith("*ELEMENT") && upper.Contains("TYPE=C3D") ? "solid"
                    : null;
                // Each C3D block keeps its element type but is put into the single set EALL; for
                // example "*Element, type=C3D4, ELSET=Volume1" becomes "*ELEMENT, TYPE=C3D4,
                // ELSET=EALL".
                if (section == "solid")
                    elements.AppendLine($"*ELEMENT, TYPE={Regex.Match(upper, @"TYPE\s*=\s*(\w+)").Groups[1].Value}, ELSET=EALL");
                continue;
            }

            if (section == "node")
            {
                var parts = line.Split(',');
                // Lines without an id and three coordinates are skipped, but an x that does not
                // parse throws.
                if (parts.Length < 4) continue;
                var id = parts[0].Trim();
                var x = double.Parse(parts[1], CultureInfo.InvariantCulture);
                // A node is either fixed or loaded, never both; if maxX is itself within the
                // tolerance of 0, those nodes all become fixed and none loaded, so the mesh is
                // rejected below.
                if (Math.Abs(x) < Tolerance) fixedNodes.Add(id);
                else if (Math.Abs(x - maxX) < Tolerance) loadedNodes.Add(id);
                nodes.AppendLine(line);
            }
            else if (section == "solid")
            {
                elements.AppendLine(line);
                elementLines++;
            }
        }

        // A deck without elements, supports or loaded nodes is not produced; the warning gives the
        // three counts so the cause can be seen.
        if (elementLines == 0 || fixedNodes.Count == 0 || loadedNodes.Count == 0)
        {
            _logger.LogWarning(
                "Gmsh mesh unusable: {Elements} solid element lines, {Fixed} nodes at x=0, {Loaded} nodes at x={MaxX}",
                elementLines, fixedNodes.Count, loadedNodes.Count, maxX);
            return null;
        }

        var sb = new StringBuilder();
        sb.AppendLine("** Generated by ElnoVio.Bridge.CalculiX from a Gmsh mesh");
        sb.AppendLine("*NODE, NSET=NALL");
        sb.Append(nodes);
        sb.Append(elements);
        sb.AppendLine("*NSET, NSET=FIXED");
        // Ids are joined one per line, for example "1,\n2,\n3".
        sb.AppendLine(string.Join(",\n", fixedNodes));
        sb.AppendLine("*BOUNDARY");
        // Degrees of freedom 1 to 3 are held, so the x = 0 face is clamped in x, y and z.
        sb.AppendLine("FIXED, 1, 3");
        sb.AppendLine("*MATERIAL, NAME=STEEL");
        sb.AppendLine("*ELASTIC");
        // Young's modulus 210000 and Poisson's ratio 0.3, the values for steel with forces in N
        // and lengths in mm.
        sb.AppendLine("210000, 0.3");
        sb.AppendLine("*SOLID SECTION, ELSET=EALL, MATERIAL=STEEL");
        sb.AppendLine("*STEP");
        sb.AppendLine("*STATIC");
        sb.AppendLine("*CLOAD");
        // For example, a total of -1000 over 4 loaded nodes puts -250 on each in direction 2 (y);
        // "R" with the invariant culture writes a round-trippable number with a dot as decimal
        // sign.
        var perNode = (totalForceY / loadedNodes.Count).ToString("R", CultureInfo.InvariantCulture);
        foreach (var id in loadedNodes)
            sb.AppendLine($"{id}, 2, {perNode}");
        sb.AppendLine("*NODE FILE");
        // U requests nodal displacements and S element stresses in the result file.
        sb.AppendLine("U");
        sb.AppendLine("*EL FILE");
        sb.AppendLine("S");
        sb.AppendLine("*END STEP");
        return sb.ToString();
    }

    private string? ResolveGmshPath()
    {
        var names = new[] { "gmsh.exe", "gmsh" };
        var dirs = new List<string>();
        if (!string.IsNullOrWhiteSpace(_installDir)) dirs.Add(_installDir!);
        // The install folder comes before the PATH entries, and in each folder gmsh.exe is tried
        // before gmsh.
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));

        // The first candidate file that exists is returned; whether it runs is only found out
        // later, when it is started.
        return dirs.SelectMany(d => names.Select(n => Path.Combine(d.Trim(), n))).FirstOrDefault(File.Exists);
    }
}
