/*
 * Runs simulation jobs inside this process through a CalculiXRunner and offers a single action.
 * StartAsync and StopAsync only flip a flag, and IsRunning also asks the runner whether the solver
 * is available. ExecuteAsync deserialises the payload into a request and takes a job id from its
 * workspace folder. It relays progress through an adapter, throws when the run reports failure,
 * and otherwise returns the runner's result as JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ElnoVio.Agent.Contracts;
using ElnoVio.Agent.Contracts.Simulation;
using ElnoVio.Bridge.CalculiX;

namespace ElnoVio.Agent.Bridges;

/// <summary>
/// In-process bridge to the CalculiX solver: each job's payload is a SimulationJobRequest that
/// <see cref="CalculiXRunner"/> solves in the job's workspace; the result is the SimulationResult.
/// </summary>
public sealed class CalculiXBridge(BridgeInfo info, CalculiXRunner runner) : IBridge
{
    public const string RunAnalysisAction = "RunAnalysis";

    /// <summary>
    /// Case-insensitive property names and enums read from strings, so camelCase payloads with enum
    /// names deserialise into the request.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private bool _started;

    public string Key => info.Key;
    public string HostName => info.HostName;
    public string Version => info.Version;
    /// <summary>
    /// Availability is asked on every read, so a solver that becomes unavailable turns the bridge
    /// off even after StartAsync.
    /// </summary>
    public bool IsRunning => _started && runner.IsAvailable();
    public IReadOnlyList<string> SupportedActions => [RunAnalysisAction];

    public Task StartAsync(CancellationToken ct = default)
    {
        _started = true;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct = default)
    {
        _started = false;
        return Task.CompletedTask;
    }

    public Task<bool> PingAsync(CancellationToken ct = default) => Task.FromResult(IsRunning);

    public async Task<JsonElement> ExecuteAsync(string action, JsonElement payload, IProgress<JobProgress>? progress = null, CancellationToken ct = default)
    {
        if (action != RunAnalysisAction)
            throw new InvalidOperationException($"CalculiX bridge: unknown action '{action}'");

        // A JSON null payload deserialises to null and is rejected here.
        var request = payload.Deserialize<SimulationJobRequest>(JsonOpts)
            ?? throw new InvalidOperationException("CalculiX bridge: empty simulation request");
        // The last path segment of the workspace becomes the job id, e.g. a workspace ending in
        // \jobs\a1b2 gives a1b2; with no workspace a dashless GUID is used.
        var jobId = string.IsNullOrEmpty(request.WorkspacePath) ? Guid.NewGuid().ToString("N") : Path.GetFileName(request.WorkspacePath);

        // The job's token goes straight to the runner, so cancelling a CalculiX job depends on the
        // runner honouring it.
        var result = await runner.RunAnalysisAsync(jobId, request, new ProgressAdapter(progress), ct);
        if (!result.Success)
            throw new InvalidOperationException(result.Error ?? "CalculiX analysis failed");

        // Serialised with default options, unlike the input: enums come out as numbers and
        // property names as declared.
        return JsonSerializer.SerializeToElement(result);
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>Hands the runner's (percent, status) reports on as job progress, in order.</summary>
    private sealed class ProgressAdapter(IProgress<JobProgress>? target) : IProgress<(double percent, string status)>
    {
        public void Report((double percent, string status) value) => target?.Report(new JobProgress(value.percent, value.status));
    }
}
