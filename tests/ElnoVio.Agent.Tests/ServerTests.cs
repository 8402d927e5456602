/*
 * Runs the agent's server side against a portal program started as a separate process: sign-in
 * with right and wrong passwords, the pause after a failed sign-in, and a round trip in which
 * commands posted to the portal come back as job results. One PortalFixture is shared by every
 * test in the class through IClassFixture. Because results and capabilities reach the portal
 * asynchronously, tests read them through WaitForAsync, which polls until a value is there.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ElnoVio.Agent.Communication;
using ElnoVio.Agent.Contracts;
using ElnoVio.Agent.Core;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;
using static ElnoVio.Agent.Tests.TestSupport;

namespace ElnoVio.Agent.Tests;

/// <summary>The portal stand-in, run as its own process on a free loopback port.</summary>
public sealed class PortalFixture : IDisposable
{
    public const string Email = "agent@example.com";
    public const string Password = "agent-password";
    private readonly Process _process;

    public PortalFixture()
    {
        // Binding to port 0 lets the system pick a free loopback port, which is read and released
        // so the portal can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The portal's build output is reached by walking five levels up from the test binaries.
        var dir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Portal/bin/Debug/net10.0"));
        _process = Process.Start(new ProcessStartInfo("dotnet", $"Portal.dll --urls {Url}") { WorkingDirectory = dir, UseShellExecute = false })!;
        // Up to 100 tries: Wait(1000) returns false when a request takes over a second, and a
        // refused connection surfaces as AggregateException, after which the loop sleeps and
        // retries.
        for (var i = 0; i < 100; i++)
        {
            try { if (Http.GetAsync(Url).Wait(1000)) break; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
    }

    public string Url { get; }
    public HttpClient Http { get; } = new();

    public IOptions<AgentOptions> AgentOptions(string password = Password) =>
        Options(o => { o.ServerUrl = Url; o.LoginEmail = Email; o.LoginPassword = password; o.CapabilityScanIntervalSeconds = 1; });

    /// <summary>Polls a portal endpoint until it answers 200 with content.</summary>
    public async Task<JsonElement> WaitForAsync(string path)
    {
        for (var i = 0; i < 100; i++)
        {
            var response = await Http.GetAsync(Url + path);
            var body = await response.Content.ReadAsStringAsync();
            // An empty body or the JSON literal null means the value is not there yet; Clone keeps
            // the element usable after its document goes away.
            if (response.IsSuccessStatusCode && body.Length > 0 && body != "null") return JsonDocument.Parse(body).RootElement.Clone();
            await Task.Delay(100);
        }
        throw new TimeoutException(path);
    }

    public void Dispose()
    {
        // Kill throws if the process has already exited, and that is ignored.
        try { _process.Kill(); } catch { /* already gone */ }
    }
}

public class ServerTests(PortalFixture portal) : IClassFixture<PortalFixture>
{
    private static AgentAuthService Auth(IOptions<AgentOptions> options) =>
        new(new CookieAuthenticator(options, NullLogger<CookieAuthenticator>.Instance), options, NullLogger<AgentAuthService>.Instance);

    [Fact]
    public async Task Sign_in_wins_a_session_only_with_the_right_password_and_sign_out_forgets_it()
    {
        var wrong = Auth(portal.AgentOptions("wrong"));
        // A wrong password must neither succeed nor leave the service signed in.
        Assert.False(await wrong.SignInInteractiveAsync());
        Assert.False(wrong.IsSignedIn);

        var right = Auth(portal.AgentOptions());
        Assert.True(await right.SignInInteractiveAsync());
        Assert.True(right.IsSignedIn);
        right.SignOut();
        Assert.False(right.IsSignedIn);
    }

    [Fact]
    public async Task Connection_waits_between_failed_sign_ins()
    {
        var options = portal.AgentOptions("wrong");
        var bridges = Manager(new FakeFactory(), options);
        var dispatcher = Dispatcher(bridges, options, out var tracker);
        var (_, auth, connection) = Services(options, bridges, dispatcher, tracker);
        var attempts = 0;
        // Each SessionChanged is counted as one sign-in attempt.
        auth.SessionChanged += () => Interlocked.Increment(ref attempts);

        await connection.StartAsync(default);
        // Within these two seconds only one attempt may happen, so the connection waits longer
        // than that before retrying a failed sign-in.
        await Task.Delay(2000);
        await connection.StopAsync(default);

        Assert.Equal(1, attempts);
        Assert.Equal("Sign-in failed", connection.ConnectionState);
    }

    [Fact]
    public async Task Connection_runs_server_commands_as_jobs_and_reports_results_and_capabilities()
    {
        var options = portal.AgentOptions();
        var bridges = Manager(new FakeFactory(), options);
        await bridges.InitializeAsync();
        var dispatcher = Dispatcher(bridges, options, out var tracker);
        var (scanner, _, connection) = Services(options, bridges, dispatcher, tracker);
        await connection.StartAsync(default);
        await scanner.StartAsync(default);
        try
        {
            var capabilities = await portal.WaitForAsync("/api/capabilities");
            // Exactly one bridge is reported, under its key fake-1.
            var fake = Assert.Single(capabilities.GetProperty("bridges").EnumerateArray());
            Assert.Equal("fake-1", fake.GetProperty("bridge").GetString());
            Assert.True(fake.GetProperty("available").GetBoolean());
            Assert.True(connection.IsConnected);

            await Send(new { commandId = "echo-1", action = "Echo", payload = new { a = 1 }, bridge = "fake-1" });
            var echo = await portal.WaitForAsync("/api/results/echo-1");
            Assert.True(echo.GetProperty("success").GetBoolean());
            // Echo returns its payload, which the portal stores as a JSON string.
            Assert.Equal("""{"a":1}""", echo.GetProperty("resultJson").GetString());
            Assert.Equal("Echo", echo.GetProperty("action").GetString());

            await Send(new { commandId = "lost-1", action = "Echo", bridge = "nowhere-1" });
            var lost = await portal.WaitForAsync("/api/results/lost-1");
            Assert.False(lost.GetProperty("success").GetBoolean());
            // A command for a target with no active bridge still produces a failed result instead
            // of being dropped.
            Assert.Contains("No active bridge for target 'nowhere-1'", lost.GetProperty("error").GetString());

            await Send(new { commandId = "wait-1", action = "Wait", bridge = "fake-1" });
            // The pause lets the 5-second Wait job start before the portal asks for cancellation,
            // so it is a running job that gets cancelled.
            await Task.Delay(500);
            await portal.Http.PostAsync(portal.Url + "/api/commands/wait-1/cancel", null);
            var cancelled = await portal.WaitForAsync("/api/results/wait-1");
            Assert.Equal((false, "Cancelled"), (cancelled.GetProperty("success").GetBoolean(), cancelled.GetProperty("error").GetString()));
        }
        finally
        {
            await scanner.StopAsync(default);
            await connection.StopAsync(default);
        }
    }

    private async Task Send(object command)
    {
        var response = await portal.Http.PostAsync(portal.Url + "/api/commands",
            new StringContent(JsonSerializer.Serialize(command), Encoding.UTF8, "application/json"));
        // Throws on any non-success status, so a rejected command fails the test at once.
        response.EnsureSuccessStatusCode();
    }
}
