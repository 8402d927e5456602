/*
 * Tests how bridges are found from marker files and run jobs. Discovery is checked on a temporary
 * bridges folder. Simulation jobs go through the bridge manager and job dispatcher from
 * TestSupport and are checked on the outcome the dispatcher reports. The Revit test starts the
 * stub Revit host as a separate process, deploys the add-in manifest and drives the Revit bridge
 * over it. Each test builds its own manager, dispatcher and folders, so none depends on another.
 */
using System.Diagnostics;
using System.Text.Json;
using ElnoVio.Agent.Bridges;
using ElnoVio.Agent.Contracts;
using ElnoVio.Agent.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static ElnoVio.Agent.Tests.TestSupport;

namespace ElnoVio.Agent.Tests;

public class BridgeTests
{
    /// <summary>
    /// Every factory here is given "/usr/bin/ccx" as its third argument, and the discovery test
    /// expects exactly that path as the CalculiX bridge's ExecutablePath.
    /// </summary>
    private static DefaultBridgeFactory Factory(string bridgesPath) =>
        new(bridgesPath, NullLoggerFactory.Instance, "/usr/bin/ccx");

    [Fact]
    public void Discovery_maps_each_readable_marker_and_skips_missing_and_bad_ones()
    {
        var root = TempDir();
        // A null json makes a bridge folder that has no marker file, which discovery has to skip.
        void Marker(string dir, string? json)
        {
            Directory.CreateDirectory(Path.Combine(root, dir));
            if (json != null) File.WriteAllText(Path.Combine(root, dir, BridgeMarker.FileName), json);
        }
        Marker("calculix", """{"host":"CalculiX","version":"2.20","executionMode":"InProcess"}""");
        Marker("revit", """{"host":"Revit","version":"2025","executionMode":"External","pipeName":"p-2025","addinAssembly":"A.dll","addinFullClassName":"A.App"}""");
        // This marker uses PascalCase property names and still has to be discovered. The empty
        // TeklaShim.exe beside it is the file the bridge's ExecutablePath is expected to point at.
        Marker("tekla", """{"Host":"Tekla","Version":"2023","ExecutionMode":"External"}""");
        File.WriteAllText(Path.Combine(root, "tekla", "TeklaShim.exe"), "");
        Marker("empty", null);
        Marker("broken", "{ not json");

        // ToDictionary throws on a repeated key, so this line also asserts that every discovered
        // key is unique.
        var bridges = Factory(root).DiscoverBridges().ToDictionary(b => b.Key);

        // Keys are the lowercased host and the version joined by a dash: CalculiX and 2.20 give
        // "calculix-2.20". The "empty" and "broken" folders give no key.
        Assert.Equal(["calculix-2.20", "revit-2025", "tekla-2023"], bridges.Keys.OrderBy(k => k));
        Assert.Equal(BridgeExecutionMode.InProcess, bridges["calculix-2.20"].ExecutionMode);
        Assert.True(bridges["calculix-2.20"].AlwaysStart);
        Assert.Equal("/usr/bin/ccx", bridges["calculix-2.20"].ExecutablePath);
        Assert.Equal("p-2025", bridges["revit-2025"].ConnectPipeName);
        // The marker's addinAssembly is resolved against the folder that holds the marker, so
        // "A.dll" becomes root/revit/A.dll.
        Assert.Equal(Path.Combine(root, "revit", "A.dll"), bridges["revit-2025"].ExecutablePath);
        Assert.Equal(BridgeExecutionMode.ExternalProcess, bridges["tekla-2023"].ExecutionMode);
        Assert.Null(bridges["tekla-2023"].ConnectPipeName);
        Assert.False(bridges["tekla-2023"].AlwaysStart);
        Assert.Equal(Path.Combine(root, "tekla", "TeklaShim.exe"), bridges["tekla-2023"].ExecutablePath);
    }

    [Fact]
    public async Task Simulation_job_runs_on_the_CalculiX_bridge_and_returns_displacements()
    {
        var root = TempDir();
        Directory.CreateDirectory(Path.Combine(root, "calculix"));
        File.WriteAllText(Path.Combine(root, "calculix", BridgeMarker.FileName), """{"host":"CalculiX","version":"2.20"}""");
        var options = Options();
        var manager = Manager(Factory(root), options);
        await manager.InitializeAsync();
        var dispatcher = Dispatcher(manager, options, out _);
        // The completion task is taken before the job is dispatched and is awaited only after
        // DispatchAsync returns.
        var done = NextCompletion(dispatcher);

        await dispatcher.DispatchAsync(new JobRequest
        {
            JobId = "sim", Action = CalculiXBridge.RunAnalysisAction, Target = new JobTarget("CalculiX", "2.20"),
            WorkloadType = WorkloadType.Simulation,
            Payload = Json(JsonSerializer.Serialize(new { analysisType = "Static", boundaryConditions = new { inpContent = CantileverInp } }))
        });

        var result = await done;
        Assert.Equal(JobStatus.Completed, result.Status);
        // Only the sign of node 2's Y displacement is checked: it has to be negative. No exact
        // value is asserted.
        Assert.True(result.Data!.Value.GetProperty("NodalDisplacements").GetProperty("2").GetProperty("Y").GetDouble() < 0);
    }

    [Fact]
    public async Task Simulation_job_whose_solver_run_fails_ends_as_a_bridge_error()
    {
        var options = Options();
        // This bridge has an empty ExecutablePath. The job is expected to fail because the solver
        // run fails, not because the bridge is missing.
        var manager = Manager(new SingleBridgeFactory(new BridgeInfo
            { HostName = "CalculiX", Version = "2.20", ExecutablePath = "", ExecutionMode = BridgeExecutionMode.InProcess, AlwaysStart = true }), options);
        await manager.InitializeAsync();
        var dispatcher = Dispatcher(manager, options, out _);
        var done = NextCompletion(dispatcher);

        await dispatcher.DispatchAsync(new JobRequest
        {
            JobId = "bad", Action = CalculiXBridge.RunAnalysisAction, Target = new JobTarget("CalculiX", "2.20"),
            WorkloadType = WorkloadType.Simulation, Payload = Json("""{"boundaryConditions":{"inpContent":"*NODE\n1, 0, 0, 0\n*STEP\n*STATIC\n*END STEP"}}""")
        });

        var result = await done;
        Assert.Equal(JobStatus.Failed, result.Status);
        Assert.Equal("BRIDGE_ERROR", result.ErrorCode);
    }

    [Fact]
    public async Task Revit_bridge_runs_jobs_on_the_add_in_that_the_Revit_host_loads_and_surfaces_error_replies()
    {
        // The bridges the agent ships, as its build lays them out, and the add-in manifest it deploys.
        var bridges = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/ElnoVio.Agent.Host/bin/Debug/net48/bridges"));
        // Exactly one Revit add-in manifest has to be deployed. The stub host started next reads
        // that manifest from its Addins folder.
        Assert.Equal(1, new AddinDeploymentService(Options(o => o.BridgesPath = bridges), NullLogger<AddinDeploymentService>.Instance).DeployRevitAddins());
        using var revit = Process.Start(new ProcessStartInfo("dotnet", "Revit.dll 2025")
        {
            WorkingDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/RevitHost/bin/Debug/net10.0")),
            UseShellExecute = false, RedirectStandardOutput = true
        })!;
        var factory = Factory(bridges);
        var bridge = factory.Create(factory.DiscoverBridges().Single(b => b.Key == "revit-2025"));
        try
        {
            // The first line the stub host writes is its OnStartup report. Waiting for it means
            // the add-in is running before the bridge tries to connect.
            Assert.Contains("OnStartup → Succeeded", await revit.StandardOutput.ReadLineAsync());
            await bridge.StartAsync();
            Assert.Equal(4, bridge.SupportedActions.Count);
            Assert.True(await bridge.PingAsync());

            // The profile "300 x 600" has to pick the stub project's "300 x 600mm" framing type,
            // so its family name comes back.
            var beam = await bridge.ExecuteAsync("CreateBeam", Json("""{"endX":6000,"startZ":4100,"endZ":4100,"profile":"300 x 600"}"""));
            Assert.Equal("Concrete-Rectangular Beam", beam.GetProperty("family").GetString());
            // An action the add-in does not know comes back as an error reply. The bridge raises
            // that reply as InvalidOperationException carrying the UNSUPPORTED_ACTION code.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.ExecuteAsync("Explode", Json("{}")));
            Assert.Contains("UNSUPPORTED_ACTION", error.Message);
        }
        finally
        {
            await bridge.DisposeAsync();
            // SIGTERM, sent through sh, makes the stub host leave its UI loop and call OnShutdown.
            // The test then waits at most ten seconds for the host to exit.
            Process.Start("sh", $"-c \"kill -TERM {revit.Id}\"")!.WaitForExit();
            revit.WaitForExit(10000);
        }
    }

    /// <summary>
    /// Reports one fixed BridgeInfo. Create builds the bridge through a real DefaultBridgeFactory
    /// with an empty bridges path.
    /// </summary>
    private sealed class SingleBridgeFactory(BridgeInfo info) : IBridgeFactory
    {
        public IReadOnlyList<BridgeInfo> DiscoverBridges() => [info];
        public IBridge Create(BridgeInfo bridge) => Factory("").Create(bridge);
    }
}
