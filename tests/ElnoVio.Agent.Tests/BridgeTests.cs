using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ElnoVio.Agent.Bridges;
using ElnoVio.Agent.Contracts;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static ElnoVio.Agent.Tests.TestSupport;

namespace ElnoVio.Agent.Tests;

public class BridgeTests
{
    private static DefaultBridgeFactory Factory(string bridgesPath) =>
        new(bridgesPath, NullLoggerFactory.Instance, "/usr/bin/ccx");

    [Fact]
    public void Discovery_maps_each_readable_marker_and_skips_missing_and_bad_ones()
    {
        var root = TempDir();
        void Marker(string dir, string? json)
        {
            Directory.CreateDirectory(Path.Combine(root, dir));
            if (json != null) File.WriteAllText(Path.Combine(root, dir, BridgeMarker.FileName), json);
        }
        Marker("calculix", """{"host":"CalculiX","version":"2.20","executionMode":"InProcess"}""");
        Marker("revit", """{"host":"Revit","version":"2025","executionMode":"External","pipeName":"p-2025","addinAssembly":"A.dll","addinFullClassName":"A.App"}""");
        Marker("tekla", """{"Host":"Tekla","Version":"2023","ExecutionMode":"External"}""");
        File.WriteAllText(Path.Combine(root, "tekla", "TeklaShim.exe"), "");
        Marker("empty", null);
        Marker("broken", "{ not json");

        var bridges = Factory(root).DiscoverBridges().ToDictionary(b => b.Key);

        Assert.Equal(["calculix-2.20", "revit-2025", "tekla-2023"], bridges.Keys.OrderBy(k => k));
        Assert.Equal(BridgeExecutionMode.InProcess, bridges["calculix-2.20"].ExecutionMode);
        Assert.True(bridges["calculix-2.20"].AlwaysStart);
        Assert.Equal("/usr/bin/ccx", bridges["calculix-2.20"].ExecutablePath);
        Assert.Equal("p-2025", bridges["revit-2025"].ConnectPipeName);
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
        var done = NextCompletion(dispatcher);

        await dispatcher.DispatchAsync(new JobRequest
        {
            JobId = "sim", Action = CalculiXBridge.RunAnalysisAction, Target = new JobTarget("CalculiX", "2.20"),
            WorkloadType = WorkloadType.Simulation,
            Payload = Json(JsonSerializer.Serialize(new { analysisType = "Static", boundaryConditions = new { inpContent = CantileverInp } }))
        });

        var result = await done;
        Assert.Equal(JobStatus.Completed, result.Status);
        Assert.True(result.Data!.Value.GetProperty("NodalDisplacements").GetProperty("2").GetProperty("Y").GetDouble() < 0);
    }

    [Fact]
    public async Task Simulation_job_whose_solver_run_fails_ends_as_a_bridge_error()
    {
        var options = Options();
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
    public async Task Addin_bridge_handshakes_executes_and_surfaces_error_replies()
    {
        var pipeName = "elnovio-test-" + Guid.NewGuid().ToString("N");
        var requests = new List<JsonElement>();
        var server = Task.Run(() => ServeJsonPipe(pipeName, requests));
        var info = new BridgeInfo { HostName = "Revit", Version = "2025", ExecutablePath = "", ConnectPipeName = pipeName };
        var bridge = Factory(TempDir()).Create(info);

        await bridge.StartAsync();
        Assert.Equal(["CreateBeam"], bridge.SupportedActions);
        Assert.True(await bridge.PingAsync());

        var result = await bridge.ExecuteAsync("CreateBeam", Json("""{"startX":1}"""));
        Assert.Equal("e-1", result.GetProperty("elementId").GetString());
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.ExecuteAsync("Nope", Json("{}")));
        Assert.Contains("Unknown action: Nope", error.Message);

        await bridge.DisposeAsync();
        await server;
        Assert.Equal(["handshake", "ping", "execute", "execute", "shutdown"], requests.Select(r => r.GetProperty("type").GetString()));
        Assert.Equal("""{"startX":1}""", requests[2].GetProperty("payloadJson").GetString());
    }

    /// <summary>Answers the add-in pipe protocol for one connection: CreateBeam succeeds, other actions fail.</summary>
    private static async Task ServeJsonPipe(string pipeName, List<JsonElement> requests)
    {
        using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync();
        var reader = new StreamReader(pipe, new UTF8Encoding(false));
        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        while (await reader.ReadLineAsync() is { } line)
        {
            var request = JsonDocument.Parse(line).RootElement.Clone();
            requests.Add(request);
            var id = request.GetProperty("id").GetString();
            object reply = request.GetProperty("type").GetString() switch
            {
                "handshake" => new { id, success = true, hostName = "Revit", supportedActions = new[] { "CreateBeam" } },
                "ping" => new { id, success = true, alive = true },
                "shutdown" => new { id, success = true },
                _ when request.GetProperty("action").GetString() == "CreateBeam" => new { id, success = true, resultJson = """{"elementId":"e-1"}""" },
                _ => new { id, success = false, error = "Unknown action: " + request.GetProperty("action").GetString(), errorCode = "UNSUPPORTED_ACTION" }
            };
            await writer.WriteLineAsync(JsonSerializer.Serialize(reply));
            if (request.GetProperty("type").GetString() == "shutdown") break;
        }
    }

    private sealed class SingleBridgeFactory(BridgeInfo info) : IBridgeFactory
    {
        public IReadOnlyList<BridgeInfo> DiscoverBridges() => [info];
        public IBridge Create(BridgeInfo bridge) => Factory("").Create(bridge);
    }
}
