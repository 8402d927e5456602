/*
 * Exercises the agent core against real tools and a fake bridge: CalculiX detection on PATH, a
 * gmsh-meshed CalculiX run, Revit add-in manifest deployment, and the job dispatcher's rejection,
 * failure, timeout and cancellation paths. Each test builds its own temporary folders and options
 * through TestSupport, so only the process environment is shared, and the PATH test restores it in
 * a finally block. The dispatcher tests hook OnJobCompleted before dispatching, so a completion
 * cannot be raised before anything listens for it.
 */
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
        // A ccx.exe that prints its version and then does not exit.
        var hung = Path.Combine(TempDir(), "ccx.exe");
        File.WriteAllText(hung, "#!/bin/sh\necho 'ccx Version 2.21'\nexec sleep 60\n");
        // Without the execute bit the script could not be started as a program, and the detector
        // would never see its version line.
        System.Diagnostics.Process.Start("chmod", "+x " + hung).WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // Both folders go in front of the existing PATH, so these two ccx.exe copies are found
        // ahead of any other.
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Path.GetDirectoryName(hung) + Path.PathSeparator + path);
        try
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var found = new SoftwareDetectionService(
                [new CalculiXDetector(NullLogger<CalculiXDetector>.Instance)],
                NullLogger<SoftwareDetectionService>.Instance).DetectAll();

            var ccx = Assert.Single(found, s => s.ExecutablePath == Path.Combine(dir, "ccx.exe"));
            Assert.Equal("CalculiX", ccx.Name);
            Assert.Matches(@"^\d+\.\d+$", ccx.Version);
            // The hung copy must still be reported with the version it printed, even though it
            // never exits.
            Assert.Equal("2.21", Assert.Single(found, s => s.ExecutablePath == hung).Version);
            // The script sleeps 60 seconds, so finishing under 20 seconds shows detection does not
            // wait for that process to end.
            Assert.InRange(clock.Elapsed.TotalSeconds, 0, 20);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task CalculiXRunner_meshes_a_geo_with_gmsh_fixes_x0_and_loads_maxX()
    {
        var runner = new CalculiXRunner("/usr/bin/ccx", NullLogger<CalculiXRunner>.Instance);
        // A 200 by 20 by 20 box meshed with elements no larger than 20, so there are nodes on the
        // faces at x = 0 and x = 200.
        var geo = "SetFactory(\"OpenCASCADE\");\nBox(1) = {0, 0, 0, 200, 20, 20};\nMesh.CharacteristicLengthMax = 20;\n";
        var request = new SimulationJobRequest
        {
            BoundaryConditions = Json(JsonSerializer.Serialize(new { gmshGeoContent = geo, gmshMaxX = 200.0, gmshTotalForceY = -1000.0 })),
            WorkspacePath = TempDir()
        };

        var result = await runner.RunAnalysisAsync("geo", request, null, CancellationToken.None);

        Assert.True(result.Success, result.Error + result.SolverLog);
        // Exact equality on X works because the box faces lie at exactly 0 and 200; every tip node
        // must move down while every root node stays at zero.
        var tip = result.NodeCoordinates.Where(n => n.Value.X == 200).Select(n => result.NodalDisplacements[n.Key].Y);
        var root = result.NodeCoordinates.Where(n => n.Value.X == 0).Select(n => result.NodalDisplacements[n.Key].Y);
        Assert.All(tip, y => Assert.True(y < 0));
        Assert.All(root, y => Assert.Equal(0, y));
    }

    [Fact]
    public void AddinDeployment_writes_a_manifest_per_addin_bridge_and_leaves_an_unchanged_one()
    {
        var bridges = TempDir();
        // A unique version makes the manifest folder under AddinsRoot unique, so the finally block
        // can delete it without touching anything else.
        var version = "t" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(bridges, "revit"));
        File.WriteAllText(Path.Combine(bridges, "revit", BridgeMarker.FileName), JsonSerializer.Serialize(new
        {
            host = "Revit", version, executionMode = "External", pipeName = "p",
            addinAssembly = "ElnoVio.Bridge.Revit.dll", addinFullClassName = "ElnoVio.Bridge.Revit.RevitBridgeApplication",
            addinId = "4f1c7d3e-0000-4000-8000-000000000001", addinName = "ElnoVioBridge", addinVendorId = "ELNOVIO"
        }));
        Directory.CreateDirectory(Path.Combine(bridges, "calculix"));
        // This marker has no add-in fields, so it produces no manifest; the count of 1 below is
        // the Revit one alone.
        File.WriteAllText(Path.Combine(bridges, "calculix", BridgeMarker.FileName), """{"host":"CalculiX","version":"2.20"}""");
        var service = new AddinDeploymentService(Options(o => o.BridgesPath = bridges), NullLogger<AddinDeploymentService>.Instance);
        var target = Path.Combine(AddinDeploymentService.AddinsRoot, version, "ElnoVioBridge.addin");
        try
        {
            Assert.Equal(1, service.DeployRevitAddins());
            var manifest = File.ReadAllText(target);
            Assert.Contains("<FullClassName>ElnoVio.Bridge.Revit.RevitBridgeApplication</FullClassName>", manifest);
            // The Assembly element holds the full path inside the bridges folder, not the bare
            // file name from the marker.
            Assert.Contains($"<Assembly>{Path.Combine(bridges, "revit", "ElnoVio.Bridge.Revit.dll")}</Assembly>", manifest);

            // With the manifest on disk unchanged nothing is written and 0 comes back; once the
            // file is overwritten, the next run rewrites it and returns 1.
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

        // Automation workloads are refused even for a host with an active bridge.
        await Assert.ThrowsAsync<NotSupportedException>(() => dispatcher.DispatchAsync(Request(WorkloadType.Automation, "fake")));
        // Simulation jobs are accepted only for CalculiX, so the fake host is refused with a
        // message saying so.
        var sim = await Assert.ThrowsAsync<NotSupportedException>(() => dispatcher.DispatchAsync(Request(WorkloadType.Simulation, "fake")));
        Assert.Contains("Only 'CalculiX'", sim.Message);
        // No active bridge has the key other-1, and the message lists fake-1, the key that does
        // exist.
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.DispatchAsync(Request(WorkloadType.BIM, "other")));
        Assert.Contains("fake-1", unknown.Message);
        // All three rejections happen before the job is tracked, so the tracker stays empty.
        Assert.Empty(tracker.GetAll());
    }

    [Fact]
    public async Task Dispatcher_fails_a_job_that_overruns_its_timeout_or_gets_no_workspace()
    {
        var workspaces = "";
        // The configure callback captures the workspaces folder the options create, so a file can
        // be placed in it.
        var (dispatcher, tracker) = await FakeDispatcherAsync(o => workspaces = o.WorkspacesPath);
        // A plain file named after the job id sits where that job's workspace folder would go, so
        // the workspace cannot be made and the job fails.
        File.WriteAllText(Path.Combine(workspaces, "clash"), "");
        var failed = NextCompletion(dispatcher);

        await dispatcher.DispatchAsync(new JobRequest { JobId = "clash", Action = "Echo", Target = new JobTarget("Fake", "1") });
        // WaitAsync caps the wait at 3 seconds; the completion event and the tracker must both
        // report the job as failed.
        Assert.Equal(("clash", JobStatus.Failed), ((await failed.WaitAsync(TimeSpan.FromSeconds(3))).JobId, tracker.Get("clash")!.Status));

        var done = NextCompletion(dispatcher);
        // Wait takes 5 seconds on the fake bridge, well past the 1-second timeout.
        await dispatcher.DispatchAsync(new JobRequest { JobId = "slow", Action = "Wait", Target = new JobTarget("Fake", "1"), TimeoutSeconds = 1 });

        var result = await done;
        Assert.Equal(JobStatus.Failed, result.Status);
        Assert.Equal("TIMEOUT", result.ErrorCode);
        Assert.Equal(0, tracker.ActiveCount);
    }

    [Fact]
    public async Task Dispatcher_ends_cancelled_jobs_cancelled_whether_queued_or_running_and_keeps_finished_ones()
    {
        // With one concurrent slot, the running Wait job holds it and every later job waits in the
        // queue.
        var (dispatcher, tracker) = await FakeDispatcherAsync(o => o.MaxConcurrentJobs = 1);
        // The completion handler may run off the test thread, hence a concurrent map.
        var ended = new System.Collections.Concurrent.ConcurrentDictionary<string, JobStatus>();
        var last = new TaskCompletionSource<JobStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        dispatcher.OnJobCompleted += r =>
        {
            ended[r.JobId] = r.Status;
            if (r.JobId == "last") last.TrySetResult(r.Status);
            return Task.CompletedTask;
        };
        using var cancel = new CancellationTokenSource();
        JobRequest Request(string id, string action) => new() { JobId = id, Action = action, Target = new JobTarget("Fake", "1") };

        await dispatcher.DispatchAsync(Request("running", "Wait"));
        await dispatcher.DispatchAsync(Request("queued-token", "Echo"), cancel.Token);
        await dispatcher.DispatchAsync(Request("queued", "Echo"));
        // The token cancels queued-token, Cancel cancels queued by id while it waits, and running
        // is cancelled in the middle of its Wait.
        cancel.Cancel();
        dispatcher.Cancel("queued");
        dispatcher.Cancel("running");

        // last can only run once the slot is free, so its completion shows the cancelled jobs have
        // all ended.
        await dispatcher.DispatchAsync(Request("last", "Echo"));
        Assert.Equal(JobStatus.Completed, await last.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(JobStatus.Cancelled, ended["queued-token"]);
        Assert.Equal(JobStatus.Cancelled, ended["queued"]);
        Assert.Equal(JobStatus.Cancelled, ended["running"]);
        // A job cancelled while queued never gets a start time.
        Assert.Null(tracker.Get("queued")!.StartedAt);

        // Cancelling a job that has already completed leaves its status as Completed.
        dispatcher.Cancel("last");
        Assert.Equal(JobStatus.Completed, tracker.Get("last")!.Status);
    }
}
