/*
 * Drives the agent's Windows host layer: the dashboard form, fed JSON commands through its message
 * box and send button, and the app-launch watcher, which makes the capability scanner recreate
 * Tekla bridges when a Tekla process appears. The dashboard test runs on its own STA thread and
 * pumps the UI loop itself, waiting on conditions rather than fixed delays, with Pump bounding
 * each wait.
 */
using System.Diagnostics;
using System.Windows.Forms;
using ElnoVio.Agent.Bridges;
using ElnoVio.Agent.Communication;
using ElnoVio.Agent.Contracts;
using ElnoVio.Agent.Core;
using ElnoVio.Agent.Host;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static ElnoVio.Agent.Tests.TestSupport;

namespace ElnoVio.Agent.Tests;

public class HostTests
{
    [Fact]
    public void Dashboard_messages_stop_and_start_bridges_and_malformed_ones_are_ignored()
    {
        Exception? failure = null;
        var ui = new Thread(() =>
        {
            try { RunDashboard(); }
            catch (Exception ex) { failure = ex; }
        });
        // WinForms controls need a single-threaded apartment; an exception caught on that thread
        // is rethrown below so that it fails the test.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();
        if (failure != null) throw new Exception("Dashboard test failed", failure);
    }

    private static void RunDashboard()
    {
        var options = Options();
        var manager = Manager(new FakeFactory(), options);
        manager.InitializeAsync().GetAwaiter().GetResult();
        var dispatcher = Dispatcher(manager, options, out var tracker);
        var (scanner, auth, connection) = Services(options, manager, dispatcher, tracker);

        using var form = new DashboardForm(manager, connection, auth, tracker, scanner, NullLogger.Instance);
        form.ShowDashboard();
        // The posted box collects what the form sends out, and the first state message must list
        // the fake-1 bridge.
        var posted = (TextBox)form.Controls.Find("posted", true).Single();
        Pump(() => posted.Text.Contains("\"type\":\"state\""));
        Assert.Contains("\"key\":\"fake-1\"", posted.Text);

        void Send(string message)
        {
            form.Controls.Find("message", true).Single().Text = message;
            ((Button)form.Controls.Find("send", true).Single()).PerformClick();
        }

        Send("""{"cmd":"stopBridge","key":"fake-1"}""");
        Pump(() => manager.ActiveBridges.Count == 0);
        // A non-JSON message, a JSON array and an unknown key must each be ignored without
        // stopping the form.
        Send("{ not json");
        Send("""["startBridge"]""");
        Send("""{"cmd":"startBridge","key":"unknown-9"}""");
        // A condition that never holds, with a limit given, just pumps for 300 ms, so any effect
        // of the ignored messages would show up before the check.
        Pump(() => false, TimeSpan.FromMilliseconds(300));
        Assert.Empty(manager.ActiveBridges);

        Send("""{"cmd":"startBridge","key":"fake-1"}""");
        Pump(() => manager.ActiveBridges.Count == 1 && posted.Text.Contains("\"running\":true"));
    }

    /// <summary>Runs the UI loop until the condition holds or the time is up.</summary>
    private static void Pump(Func<bool> done, TimeSpan? limit = null)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            // Without a limit the wait is 10 seconds and running out is an error; with a limit,
            // running out is simply how the call returns.
            if (watch.Elapsed > (limit ?? TimeSpan.FromSeconds(10)))
            {
                if (limit is null) throw new TimeoutException("UI condition not reached");
                return;
            }
            // DoEvents handles the form's pending messages on this thread, which the button clicks
            // and the posts need.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public async Task A_launched_Tekla_process_makes_the_scanner_restart_the_Tekla_bridges()
    {
        var factory = new CountingFactory();
        // An hour-long scan interval keeps a timed scan from recreating bridges, so a second
        // creation can only come from the launch watcher.
        var options = Options(o => o.CapabilityScanIntervalSeconds = 3600);
        var manager = Manager(factory, options);
        await manager.InitializeAsync();
        var (scanner, _, _) = Services(options, manager, Dispatcher(manager, options, out var tracker), tracker);
        var watcher = new AppLaunchWatcher(scanner, NullLogger<AppLaunchWatcher>.Instance);
        await scanner.StartAsync(default);
        await watcher.StartAsync(default);
        var fakeTekla = Path.Combine(TempDir(), "TeklaStructures");
        // A copy of sleep named TeklaStructures gives a process with that name that lives as long
        // as its argument says.
        File.Copy("/bin/sleep", fakeTekla);
        Process.Start("chmod", $"+x {fakeTekla}")!.WaitForExit();
        await Task.Delay(500);
        // The one creation so far comes from starting the always-started bridge during
        // initialization.
        Assert.Equal(1, factory.Created);

        using var tekla = Process.Start(fakeTekla, "30")!;
        try
        {
            // Polls for up to 10 seconds, 100 times 100 ms.
            for (var i = 0; i < 100 && factory.Created < 2; i++) await Task.Delay(100);
            Assert.Equal(2, factory.Created);
        }
        finally
        {
            tekla.Kill();
            await watcher.StopAsync(default);
            await scanner.StopAsync(default);
        }
    }

    /// <summary>Discovers one always-started Tekla bridge and counts how often it is created.</summary>
    private sealed class CountingFactory : IBridgeFactory
    {
        private readonly FakeFactory _inner = new();
        public int Created;

        public IReadOnlyList<BridgeInfo> DiscoverBridges() =>
            [new BridgeInfo { HostName = "Tekla", Version = "2023", ExecutablePath = "", AlwaysStart = true }];

        public IBridge Create(BridgeInfo info)
        {
            // Create may be called from service threads, so the count is raised atomically; it has
            // to be a field rather than a property to be passed by ref.
            Interlocked.Increment(ref Created);
            return _inner.Create(info);
        }
    }
}
