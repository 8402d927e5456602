using System.Text.Json;
using ElnoVio.Agent.Bridges;
using ElnoVio.Agent.Contracts;
using ElnoVio.Agent.Contracts.Simulation;
using ElnoVio.Agent.Core;
using ElnoVio.Agent.Detection;
using ElnoVio.Bridge.CalculiX;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static ElnoVio.Agent.Tests.TestSupport;

namespace ElnoVio.Agent.Tests;

public class CoreTests
{
    [Fact]
    public void CalculiXDetector_finds_a_ccx_exe_on_PATH_with_its_version()
    {
        var dir = TempDir();
        File.Copy("/usr/bin/ccx", Path.Combine(dir, "ccx.exe"));
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
        try
        {
            var found = new SoftwareDetectionService(
                [new CalculiXDetector(NullLogger<CalculiXDetector>.Instance)],
                NullLogger<SoftwareDetectionService>.Instance).DetectAll();

            var ccx = Assert.Single(found, s => s.ExecutablePath == Path.Combine(dir, "ccx.exe"));
            Assert.Equal("CalculiX", ccx.Name);
            Assert.Matches(@"^\d+\.\d+$", ccx.Version);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task CalculiXRunner_meshes_a_geo_with_gmsh_fixes_x0_and_loads_maxX()
    {
        var runner = new CalculiXRunner("/usr/bin/ccx", NullLogger<CalculiXRunner>.Instance);
        var geo = "SetFactory(\"OpenCASCADE\");\nBox(1) = {0, 0, 0, 200, 20, 20};\nMesh.CharacteristicLengthMax = 20;\n";
        var request = new SimulationJobRequest
        {
            BoundaryConditions = Json(JsonSerializer.Serialize(new { gmshGeoContent = geo, gmshMaxX = 200.0, gmshTotalForceY = -1000.0 })),
            WorkspacePath = TempDir()
        };

        var result = await runner.RunAnalysisAsync("geo", request, null, CancellationToken.None);

        Assert.True(result.Success, result.Error + result.SolverLog);
        var tip = result.NodeCoordinates.Where(n => n.Value.X == 200).Select(n => result.NodalDisplacements[n.Key].Y);
        var root = result.NodeCoordinates.Where(n => n.Value.X == 0).Select(n => result.NodalDisplacements[n.Key].Y);
        Assert.All(tip, y => Assert.True(y < 0));
        Assert.All(root, y => Assert.Equal(0, y));
    }

    [Fact]
    public void AddinDeployment_writes_a_manifest_per_addin_bridge_and_leaves_an_unchanged_one()
    {
        var bridges = TempDir();
        var version = "t" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(bridges, "revit"));
        File.WriteAllText(Path.Combine(bridges, "revit", BridgeMarker.FileName), JsonSerializer.Serialize(new
        {
            host = "Revit", version, executionMode = "External", pipeName = "p",
            addinAssembly = "ElnoVio.Bridge.Revit.dll", addinFullClassName = "ElnoVio.Bridge.Revit.RevitBridgeApplication",
            addinId = "4f1c7d3e-0000-4000-8000-000000000001", addinName = "ElnoVioBridge", addinVendorId = "ELNOVIO"
        }));
        Directory.CreateDirectory(Path.Combine(bridges, "calculix"));
        File.WriteAllText(Path.Combine(bridges, "calculix", BridgeMarker.FileName), """{"host":"CalculiX","version":"2.20"}""");
        var service = new AddinDeploymentService(Options(o => o.BridgesPath = bridges), NullLogger<AddinDeploymentService>.Instance);
        var target = Path.Combine(AddinDeploymentService.AddinsRoot, version, "ElnoVioBridge.addin");
        try
        {
            Assert.Equal(1, service.DeployRevitAddins());
            var manifest = File.ReadAllText(target);
            Assert.Contains("<FullClassName>ElnoVio.Bridge.Revit.RevitBridgeApplication</FullClassName>", manifest);
            Assert.Contains($"<Assembly>{Path.Combine(bridges, "revit", "ElnoVio.Bridge.Revit.dll")}</Assembly>", manifest);

            Assert.Equal(0, service.DeployRevitAddins());
            File.WriteAllText(target, "changed");
            Assert.Equal(1, service.DeployRevitAddins());
        }
        finally { Directory.Delete(Path.GetDirectoryName(target)!, true); }
    }

    [Fact]
    public async Task Dispatcher_rejects_unsupported_workloads_simulation_hosts_and_unknown_targets_without_tracking()
    {
        var (dispatcher, tracker) = await FakeDispatcherAsync();

        JobRequest Request(WorkloadType type, string host) =>
            new() { JobId = Guid.NewGuid().ToString(), Action = "Wait", Target = new JobTarget(host, "1"), WorkloadType = type };

        await Assert.ThrowsAsync<NotSupportedException>(() => dispatcher.DispatchAsync(Request(WorkloadType.Automation, "fake")));
        var sim = await Assert.ThrowsAsync<NotSupportedException>(() => dispatcher.DispatchAsync(Request(WorkloadType.Simulation, "fake")));
        Assert.Contains("Only 'CalculiX'", sim.Message);
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.DispatchAsync(Request(WorkloadType.Cad, "other")));
        Assert.Contains("fake-1", unknown.Message);
        Assert.Empty(tracker.GetAll());
    }

    [Fact]
    public async Task Dispatcher_fails_a_job_that_overruns_its_timeout()
    {
        var (dispatcher, tracker) = await FakeDispatcherAsync();
        var done = NextCompletion(dispatcher);

        await dispatcher.DispatchAsync(new JobRequest { JobId = "slow", Action = "Wait", Target = new JobTarget("Fake", "1"), TimeoutSeconds = 1 });

        var result = await done;
        Assert.Equal(JobStatus.Failed, result.Status);
        Assert.Equal("TIMEOUT", result.ErrorCode);
        Assert.Equal(0, tracker.ActiveCount);
    }

    [Fact]
    public async Task Dispatcher_ends_a_job_cancelled_while_it_waits_for_a_slot_and_the_running_job_still_completes()
    {
        var (dispatcher, _) = await FakeDispatcherAsync(o => o.MaxConcurrentJobs = 1);
        var queuedDone = NextCompletion(dispatcher);
        using var cancel = new CancellationTokenSource();

        await dispatcher.DispatchAsync(new JobRequest { JobId = "running", Action = "Wait", Target = new JobTarget("Fake", "1") });
        await dispatcher.DispatchAsync(new JobRequest { JobId = "queued", Action = "Echo", Target = new JobTarget("Fake", "1") }, cancel.Token);
        dispatcher.Cancel("queued");
        cancel.Cancel();

        var queued = await queuedDone.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.Equal(("queued", JobStatus.Cancelled), (queued.JobId, queued.Status));
        var running = await NextCompletion(dispatcher).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("running", JobStatus.Completed), (running.JobId, running.Status));
    }
}
