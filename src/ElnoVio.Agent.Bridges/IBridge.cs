using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElnoVio.Agent.Contracts;

namespace ElnoVio.Agent.Bridges;

/// <summary>
/// In-process abstraction over a single bridge instance.
/// Whether the bridge runs in a separate process or inside the Agent process is the implementation's concern.
/// </summary>
public interface IBridge : IAsyncDisposable
{
    /// <summary>
    /// These members are get-only, so nothing here lets a caller change key, host or version after
    /// creation.
    /// </summary>
    string Key { get; }
    string HostName { get; }
    string Version { get; }
    /// <summary>
    /// IsRunning is a plain property with no cancellation token. PingAsync is the call that checks
    /// the bridge answers without real work. As IAsyncDisposable, an instance is also released
    /// through DisposeAsync, apart from StopAsync.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>Actions this bridge knows how to handle.</summary>
    IReadOnlyList<string> SupportedActions { get; }

    /// <summary>Launch the bridge process (or initialise the in-process equivalent).</summary>
    Task StartAsync(CancellationToken ct = default);

    /// <summary>Stop the bridge.</summary>
    Task StopAsync(CancellationToken ct = default);

    /// <summary>Send a request to the bridge and return its result.</summary>
    Task<JsonElement> ExecuteAsync(
        string          action,
        JsonElement     payload,
        IProgress<JobProgress>? progress = null,
        CancellationToken       ct       = default);

    /// <summary>Verify the bridge is alive without sending real work.</summary>
    Task<bool> PingAsync(CancellationToken ct = default);
}

/// <summary>Factory that discovers and creates bridges.</summary>
public interface IBridgeFactory
{
    /// <summary>Return detected bridges.</summary>
    IReadOnlyList<BridgeInfo> DiscoverBridges();

    /// <summary>Create an <see cref="IBridge"/> from a discovered <see cref="BridgeInfo"/>.</summary>
    IBridge Create(BridgeInfo info);
}
