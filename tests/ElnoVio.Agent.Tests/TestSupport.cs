using System.Text.Json;
using ElnoVio.Agent.Bridges;
using ElnoVio.Agent.Communication;
using ElnoVio.Agent.Contracts;
using ElnoVio.Agent.Core;
using ElnoVio.Agent.Detection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

// Tests change process-wide state (PATH, environment, pipes, a UI thread), so they run one class at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ElnoVio.Agent.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Points the per-user settings folder (ApplicationData, which holds the Revit add-in manifests) at
    /// a temporary folder for the tests and the programs they start, so the user's own stays as it was.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void KeepUserSettingsAside() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir());

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "elnovio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static IOptions<AgentOptions> Options(Action<AgentOptions>? configure = null)
    {
        var o = new AgentOptions { WorkspacesPath = TempDir(), DefaultTimeoutSeconds = 30 };
        configure?.Invoke(o);
        return Microsoft.Extensions.Options.Options.Create(o);
    }

    public static BridgeManager Manager(IBridgeFactory factory, IOptions<AgentOptions> options, params ISoftwareDetector[] detectors) =>
        new(factory, new SoftwareDetectionService(detectors, NullLogger<SoftwareDetectionService>.Instance),
            options, NullLogger<BridgeManager>.Instance);

    public static JobDispatcher Dispatcher(BridgeManager bridges, IOptions<AgentOptions> options, out JobTracker tracker)
    {
        tracker = new JobTracker(NullLogger<JobTracker>.Instance);
        return new JobDispatcher(tracker, bridges, new WorkspaceManager(options, NullLogger<WorkspaceManager>.Instance),
            options, NullLogger<JobDispatcher>.Instance);
    }

    /// <summary>A dispatcher over one started <see cref="FakeFactory"/> bridge.</summary>
    public static async Task<(JobDispatcher dispatcher, JobTracker tracker)> FakeDispatcherAsync(Action<AgentOptions>? configure = null)
    {
        var options = Options(configure);
        var manager = Manager(new FakeFactory(), options);
        await manager.InitializeAsync();
        return (Dispatcher(manager, options, out var tracker), tracker);
    }

    /// <summary>The scanner and server connection over a bridge manager, wired as the agent wires them.</summary>
    public static (CapabilityScannerService scanner, AgentAuthService auth, ServerConnectionService connection) Services(
        IOptions<AgentOptions> options, BridgeManager manager, JobDispatcher dispatcher, JobTracker tracker)
    {
        var scanner = new CapabilityScannerService(manager, new AddinDeploymentService(options, NullLogger<AddinDeploymentService>.Instance),
            options, NullLogger<CapabilityScannerService>.Instance);
        var authenticator = new CookieAuthenticator(options, NullLogger<CookieAuthenticator>.Instance);
        var auth = new AgentAuthService(authenticator, options, NullLogger<AgentAuthService>.Instance);
        return (scanner, auth, new ServerConnectionService(auth, authenticator, dispatcher, tracker, scanner, options, NullLogger<ServerConnectionService>.Instance));
    }

    public static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>Waits for the next job completion raised by the dispatcher.</summary>
    public static Task<JobResult> NextCompletion(JobDispatcher dispatcher)
    {
        var tcs = new TaskCompletionSource<JobResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        dispatcher.OnJobCompleted += r => { tcs.TrySetResult(r); return Task.CompletedTask; };
        return tcs.Task;
    }

    /// <summary>A one-element cantilever (C3D8 brick) fixed at x = 0 and pulled down at x = 100.</summary>
    public const string CantileverInp = """
        *NODE, NSET=NALL
        1, 0, 0, 0
        2, 100, 0, 0
        3, 100, 10, 0
        4, 0, 10, 0
        5, 0, 0, 10
        6, 100, 0, 10
        7, 100, 10, 10
        8, 0, 10, 10
        *ELEMENT, TYPE=C3D8, ELSET=EALL
        1, 1, 2, 3, 4, 5, 6, 7, 8
        *BOUNDARY
        1, 1, 3
        4, 1, 3
        5, 1, 3
        8, 1, 3
        *MATERIAL, NAME=STEEL
        *ELASTIC
        210000, 0.3
        *SOLID SECTION, ELSET=EALL, MATERIAL=STEEL
        *STEP
        *STATIC
        *CLOAD
        2, 2, -100
        3, 2, -100
        6, 2, -100
        7, 2, -100
        *NODE FILE
        U
        *EL FILE
        S
        *END STEP
        """;

    /// <summary>One always-started bridge "fake-1": its "Wait" action echoes the payload after 5 seconds, any other at once.</summary>
    public sealed class FakeFactory : IBridgeFactory
    {
        public IReadOnlyList<BridgeInfo> DiscoverBridges() =>
            [new BridgeInfo { HostName = "Fake", Version = "1", ExecutablePath = "", AlwaysStart = true }];

        public IBridge Create(BridgeInfo info) => new FakeBridge();
    }

    private sealed class FakeBridge : IBridge
    {
        public string Key => "fake-1";
        public string HostName => "Fake";
        public string Version => "1";
        public bool IsRunning => true;
        public IReadOnlyList<string> SupportedActions => ["Wait", "Echo"];
        public Task StartAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task<bool> PingAsync(CancellationToken ct = default) => Task.FromResult(true);
        public ValueTask DisposeAsync() => default;

        public async Task<JsonElement> ExecuteAsync(string action, JsonElement payload, IProgress<JobProgress>? progress = null, CancellationToken ct = default)
        {
            if (action == "Wait") await Task.Delay(5000, ct);
            return payload;
        }
    }
}
