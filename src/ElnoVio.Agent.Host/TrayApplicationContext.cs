/*
 * Runs the agent's tray icon on the WinForms message loop and keeps its menu in step with the
 * background services. The constructor builds the context menu once, giving each item that changes
 * a Name key. A 5-second WinForms timer calls RefreshMenu, which looks up those keys and rewrites
 * item text, enabled state and visibility from the connection, bridge, job, auth, update and
 * startup services. Menu actions call into the same services, report the outcome in a balloon and
 * refresh straight away. Pings from a second launch reach the UI thread through a hidden control,
 * and host shutdown disposes the icon, timer and that control.
 */
using System.Diagnostics;
using ElnoVio.Agent.Communication;
using ElnoVio.Agent.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ElnoVio.Agent.Host;

/// <summary>
/// System tray application context — the agent's main UI.
/// Shows connection status, active bridges, job count, and provides quick actions.
/// </summary>
public sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ServerConnectionService _connection;
    private readonly AgentAuthService _auth;
    private readonly BridgeManager _bridges;
    private readonly JobTracker _jobs;
    private readonly CapabilityScannerService _scanner;
    private readonly AgentUpdateService _updates;
    private readonly WindowsIntegration _integration;
    private readonly SingleInstance _instance;
    private readonly ILogger<TrayApplicationContext> _logger;
    private readonly System.Windows.Forms.Timer _refreshTimer;
    /// <summary>
    /// Null until the dashboard is first opened; OpenDashboard builds a new form whenever this one
    /// is null or has been disposed.
    /// </summary>
    private DashboardForm? _dashboard;

    /// <summary>
    /// Invisible control used ONLY as a UI-thread marshalling point for notifications from background
    /// threads. Control.BeginInvoke requires a window HANDLE; a plain `Control()` never creates one, so
    /// force the handle here, on the UI thread where this context is created.
    /// </summary>
    private readonly Control _uiMarshal;

    public TrayApplicationContext(
        IHostApplicationLifetime lifetime,
        ServerConnectionService connection,
        AgentAuthService auth,
        BridgeManager bridges,
        JobTracker jobs,
        CapabilityScannerService scanner,
        AgentUpdateService updates,
        WindowsIntegration integration,
        SingleInstance instance,
        ILogger<TrayApplicationContext> logger)
    {
        _lifetime = lifetime;
        _connection = connection;
        _auth = auth;
        _bridges = bridges;
        _jobs = jobs;
        _scanner = scanner;
        _updates = updates;
        _integration = integration;
        _instance = instance;
        _logger = logger;

        _uiMarshal = new Control();
        _ = _uiMarshal.Handle;  // materialise the window handle on the UI thread — see the _uiMarshal note

        // The menu is built here, before the timer starts, so every Name key that RefreshMenu
        // looks up already exists by the first tick.
        _trayIcon = new NotifyIcon
        {
            Text = "JointLib Agent",
            Icon = LoadIcon(),
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };

        _trayIcon.DoubleClick += (_, _) => OpenDashboard();

        // The handler receives the version being installed and shows it in a 5-second balloon.
        _updates.UpdateApplying += version => _trayIcon.ShowBalloonTip(5000, "JointLib Agent",
            $"Se instalează versiunea {version}. Agentul repornește automat.", ToolTipIcon.Info);

        // The handler is attached before StartListening so that a ping arriving as soon as
        // listening begins already has a handler.
        _instance.Activated += OnActivatedFromAnotherLaunch;
        _instance.StartListening();

        // Periodic refresh of the tray menu
        _refreshTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        // A WinForms timer raises Tick on the UI thread, so RefreshMenu can touch menu items and
        // the NotifyIcon directly; until the first tick the menu shows the placeholder texts from
        // BuildMenu.
        _refreshTimer.Tick += (_, _) => RefreshMenu();
        _refreshTimer.Start();

        // Runs when the host begins stopping. Hiding the icon before disposing it takes it out of
        // the notification area, and disposing _uiMarshal makes OnActivatedFromAnotherLaunch
        // return early from then on.
        _lifetime.ApplicationStopping.Register(() =>
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _refreshTimer.Dispose();
            _uiMarshal.Dispose();
        });
    }

    /// <summary>
    /// Manifest resource names carry a namespace prefix, so the icon is found by a case-insensitive
    /// suffix match on the first matching name. The icon is requested at 32×32, and the system
    /// application icon is used when no resource matches.
    /// </summary>
    private static Icon LoadIcon()
    {
        var asm = typeof(TrayApplicationContext).Assembly;
        var resName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("elnovio.ico", StringComparison.OrdinalIgnoreCase));

        if (resName != null)
        {
            using var stream = asm.GetManifestResourceStream(resName)!;
            return new Icon(stream, 32, 32);
        }

        // Fallback: use default application icon
        return SystemIcons.Application;
    }

    /// <summary>
    /// Each Name set here is the key RefreshMenu searches for; renaming one without changing
    /// RefreshMenu silently stops that item from updating, because Find then returns nothing.
    /// </summary>
    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();

        // Open Dashboard (primary action)
        var openDashboard = new ToolStripMenuItem("Deschide panoul", null, (_, _) => OpenDashboard());
        openDashboard.Font = new Font(openDashboard.Font, FontStyle.Bold);
        menu.Items.Add(openDashboard);
        menu.Items.Add(new ToolStripSeparator());

        // Connection status
        var statusItem = new ToolStripMenuItem("Status: Starting...")
        {
            Enabled = false,
            Name = "status"
        };
        menu.Items.Add(statusItem);
        menu.Items.Add(new ToolStripSeparator());

        // Bridges section
        var bridgesHeader = new ToolStripMenuItem("Bridges") { Name = "bridges" };
        // The bridges header stays enabled so its submenu can open; RefreshMenu fills the submenu
        // on every tick.
        menu.Items.Add(bridgesHeader);

        // Active jobs
        var jobsItem = new ToolStripMenuItem("Active Jobs: 0")
        {
            Enabled = false,
            Name = "jobs"
        };
        menu.Items.Add(jobsItem);
        menu.Items.Add(new ToolStripSeparator());

        var accountItem = new ToolStripMenuItem("Cont: ...")
        {
            Enabled = false,
            Name = "account"
        };
        menu.Items.Add(accountItem);
        // This Add overload returns the created ToolStripItem, so its Name is set inline. The
        // async lambda becomes an async void handler, and ConnectAccountAsync catches its own
        // exceptions.
        menu.Items.Add("Conectează contul", null, async (_, _) => await ConnectAccountAsync()).Name = "connect";
        var disconnectItem = new ToolStripMenuItem("Deconectează contul", null, (_, _) => DisconnectAccount())
        {
            Name = "disconnect"
        };
        menu.Items.Add(disconnectItem);
        menu.Items.Add(new ToolStripSeparator());

        var versionItem = new ToolStripMenuItem($"Versiune: ...")
        {
            Enabled = false,
            Name = "version"
        };
        menu.Items.Add(versionItem);
        var checkUpdatesItem = menu.Items.Add("Verifică actualizări", null, (_, _) => _updates.TriggerCheck());
        checkUpdatesItem.Name = "checkupdates";
        // Visibility is controlled by RefreshMenu, which shows this item only in the
        // WaitingForIdle update state.
        var applyUpdateItem = new ToolStripMenuItem("Repornește și actualizează acum", null, (_, _) => _updates.ApplyNow())
        {
            Name = "applyupdate",
            Visible = false   // shown only when an update is downloaded and waiting on the running jobs
        };
        menu.Items.Add(applyUpdateItem);
        menu.Items.Add(new ToolStripSeparator());

        // Autostart toggle — persisted to the Run key. The user can switch it off and the
        // opt-out sticks across updates.
        var startupItem = new ToolStripMenuItem("Pornește cu Windows")
        {
            Name = "startup",
            CheckOnClick = true,
            Checked = _integration.IsStartupEnabled()
        };
        // Checked comes from the Run key once at build time; ToggleStartup handles the user's
        // click, and RefreshMenu re-reads the key on every tick so changes made elsewhere also
        // show.
        startupItem.Click += (_, _) => ToggleStartup(startupItem);
        menu.Items.Add(startupItem);
        menu.Items.Add(new ToolStripSeparator());

        // Open Logs Folder
        menu.Items.Add("Open Logs Folder", null, (_, _) =>
        {
            // The path is built under the local application data folder; when the folder does not
            // exist, the click does nothing.
            var logsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElnoVio", "Agent", "logs");
            if (Directory.Exists(logsPath))
                Process.Start("explorer.exe", logsPath);
        });

        menu.Items.Add(new ToolStripSeparator());

        // Exit
        menu.Items.Add("Exit", null, (_, _) =>
        {
            _logger.LogInformation("Exit requested from tray menu");
            // StopApplication is signalled first so the ApplicationStopping callback hides and
            // disposes the icon; Application.Exit then ends the message loop.
            _lifetime.StopApplication();
            Application.Exit();
        });

        return menu;
    }

    /// <summary>
    /// Each section is guarded by its own lookup, so a missing item skips only that section. Find
    /// with false searches top-level items only, which is where BuildMenu puts every keyed item.
    /// This is called from the timer, from the account actions and from the marshalled activation
    /// callback, all on the UI thread.
    /// </summary>
    private void RefreshMenu()
    {
        if (_trayIcon.ContextMenuStrip == null) return;

        var menu = _trayIcon.ContextMenuStrip;

        // Update status
        if (menu.Items.Find("status", false).FirstOrDefault() is ToolStripItem statusItem)
        {
            var connected = _connection.IsConnected;
            // This takes the first bridge whose HostName matches case-insensitively. If no bridge
            // matches, tekla is null and the pattern below yields the "Not running" text, exactly
            // as a matched bridge with IsRunning false does.
            var tekla = _bridges.ActiveBridges.FirstOrDefault(b =>
                b.HostName.Equals("Tekla", StringComparison.OrdinalIgnoreCase));
            var teklaText = tekla is { IsRunning: true } ? "Tekla: Bridge active" : "Tekla: Not running";

            statusItem.Text = connected
                ? $"Server: Connected  |  {teklaText}"
                : $"Server: Disconnected ({_connection.ConnectionState})";

            // The tooltip has three cases: disconnected, which ignores bridges entirely; connected
            // with the bridge running; and connected with it absent or stopped.
            _trayIcon.Text = connected
                ? (tekla?.IsRunning == true ? "JointLib Agent — Server + Tekla connected" : "JointLib Agent — Server connected, Tekla offline")
                : "JointLib Agent — Disconnected";
        }

        // Update bridges
        if (menu.Items.Find("bridges", false).FirstOrDefault() is ToolStripMenuItem bridgesItem)
        {
            // The submenu is cleared and rebuilt from scratch on every tick, so removed bridges
            // disappear without any per-item bookkeeping.
            bridgesItem.DropDownItems.Clear();
            foreach (var bridge in _bridges.ActiveBridges)
            {
                var status = bridge.IsRunning ? "Running" : "Stopped";
                var item = new ToolStripMenuItem($"{bridge.HostName} {bridge.Version} — {status}")
                {
                    Enabled = false
                };
                bridgesItem.DropDownItems.Add(item);
            }

            // With zero bridges, the disabled placeholder is the submenu's only entry.
            if (_bridges.ActiveBridges.Count == 0)
            {
                bridgesItem.DropDownItems.Add(new ToolStripMenuItem("No active bridges") { Enabled = false });
            }
        }

        // Update jobs
        if (menu.Items.Find("jobs", false).FirstOrDefault() is ToolStripItem jobsItem)
        {
            jobsItem.Text = $"Active Jobs: {_jobs.ActiveCount}";
        }

        // Connect and disconnect are enabled exactly opposite to each other, so only one account
        // action can be clicked at a time.
        var signedIn = _auth.IsSignedIn;
        if (menu.Items.Find("account", false).FirstOrDefault() is ToolStripItem accountItem)
            accountItem.Text = signedIn ? "Cont: conectat" : "Cont: neconectat";
        if (menu.Items.Find("connect", false).FirstOrDefault() is ToolStripItem connectItem)
            connectItem.Enabled = !signedIn;
        if (menu.Items.Find("disconnect", false).FirstOrDefault() is ToolStripItem disconnectItem)
            disconnectItem.Enabled = signedIn;

        if (menu.Items.Find("version", false).FirstOrDefault() is ToolStripItem versionItem)
            versionItem.Text = $"Versiune: {_updates.CurrentVersion}{UpdateSuffix()}";
        // Manual checks are allowed only when CanUpdate is true and no check, download or install
        // is in progress; for example, Failed or WaitingForIdle leaves the item enabled.
        if (menu.Items.Find("checkupdates", false).FirstOrDefault() is ToolStripItem checkItem)
            checkItem.Enabled = _updates.CanUpdate &&
                                _updates.State is not (AgentUpdateState.Checking or AgentUpdateState.Downloading or AgentUpdateState.Applying);

        if (menu.Items.Find("applyupdate", false).FirstOrDefault() is ToolStripItem applyItem)
        {
            applyItem.Visible = _updates.State == AgentUpdateState.WaitingForIdle;
            // The text is set even while the item is hidden, so PendingVersion may be empty or
            // stale until the state reaches WaitingForIdle.
            applyItem.Text = $"Repornește și actualizează acum ({_updates.PendingVersion})";
        }

        // This re-reads the Run key every tick, so the check mark follows edits made outside the
        // agent.
        if (menu.Items.Find("startup", false).FirstOrDefault() is ToolStripMenuItem startupMenuItem)
            startupMenuItem.Checked = _integration.IsStartupEnabled();
    }

    /// <summary>
    /// CheckOnClick has already flipped the check mark before Click fires. If the registry write
    /// fails, the mark is flipped back; for example, unchecking gives want = false, and a failed
    /// write restores Checked to true so the menu still matches the key.
    /// </summary>
    private void ToggleStartup(ToolStripMenuItem item)
    {
        var want = item.Checked;   // CheckOnClick flipped it already
        if (_integration.SetStartupEnabled(want))
        {
            _trayIcon.ShowBalloonTip(3000, "JointLib Agent",
                want
                    ? "Agentul va porni automat odată cu Windows."
                    : "Agentul nu va mai porni automat. Îl poți deschide din meniul Start sau de pe site.",
                ToolTipIcon.Info);
        }
        else
        {
            item.Checked = !want;
            _trayIcon.ShowBalloonTip(4000, "JointLib Agent", "Nu am putut scrie setarea în registry. Vezi log-urile.", ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Callback fired by <see cref="SingleInstance"/> when another launch talked to this running
    /// instance. We surface a brief balloon so the user can see the agent is alive, and we log it
    /// for support.
    ///
    /// This callback may arrive on a background thread, so all UI work is marshalled to the
    /// message-pump thread via <see cref="Control.BeginInvoke(Delegate)"/>.
    /// </summary>
    private void OnActivatedFromAnotherLaunch()
    {
        // Once shutdown has disposed the control, no balloon is shown. If disposal happens between
        // this check and BeginInvoke, the exception BeginInvoke throws is logged at debug level
        // below.
        if (_uiMarshal.IsDisposed) return;   // shutting down — nothing to show
        try
        {
            // `ShowBalloonTip` requires a UI thread with a message pump; posting the call through the
            // hidden marshalling control avoids cross-thread errors.
            _uiMarshal.BeginInvoke(new Action(() =>
            {
                _logger.LogInformation("Another launch pinged this instance (deep link or shortcut).");
                var connected = _connection.IsConnected;
                _trayIcon.ShowBalloonTip(
                    4000,
                    "JointLib Agent",
                    connected
                        ? "Agentul rulează deja și e conectat la JointLib."
                        : $"Agentul rulează. Se conectează la server... ({_connection.ConnectionState})",
                    ToolTipIcon.Info);
                // The refresh runs inside the posted delegate, so it happens on the UI thread
                // right after the balloon rather than waiting up to 5 seconds for the next tick.
                RefreshMenu();
            }));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not surface the activation ping");
        }
    }

    /// <summary>
    /// Maps the update state to text appended after the current version. For example,
    /// WaitingForIdle with pending version X yields "Versiune: &lt;current&gt; — X gata (se aplică
    /// după joburi)". Any state not listed adds nothing.
    /// </summary>
    private string UpdateSuffix() => _updates.State switch
    {
        AgentUpdateState.Checking => " — se verifică...",
        AgentUpdateState.Downloading => $" — se descarcă {_updates.PendingVersion}...",
        AgentUpdateState.WaitingForIdle => $" — {_updates.PendingVersion} gata (se aplică după joburi)",
        AgentUpdateState.Applying => " — se instalează...",
        AgentUpdateState.Disabled => " (fără auto-update)",
        AgentUpdateState.Failed => " — verificare eșuată",
        _ => ""
    };

    /// <summary>
    /// Started from a menu click on the UI thread, so the code after the await resumes there and
    /// can show the balloon and refresh the menu. If sign-in throws, the error is only logged and
    /// no balloon appears.
    /// </summary>
    private async Task ConnectAccountAsync()
    {
        try
        {
            _logger.LogInformation("Account sign-in requested from tray menu");
            var success = await _auth.SignInInteractiveAsync();
            _trayIcon.ShowBalloonTip(4000, "JointLib Agent",
                success ? "Cont conectat cu succes." : "Conectarea contului a eșuat. Vezi log-urile.",
                success ? ToolTipIcon.Info : ToolTipIcon.Warning);
            RefreshMenu();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Account sign-in failed");
        }
    }

    private void DisconnectAccount()
    {
        _auth.SignOut();
        _trayIcon.ShowBalloonTip(3000, "JointLib Agent", "Cont deconectat.", ToolTipIcon.Info);
        // The menu is refreshed at once so the account text and the connect and disconnect items
        // flip without waiting for the timer.
        RefreshMenu();
    }

    private void OpenDashboard()
    {
        try
        {
            // A closed dashboard is disposed, so the next open builds a fresh form with the same
            // services; otherwise the existing form is shown again.
            if (_dashboard == null || _dashboard.IsDisposed)
            {
                _dashboard = new DashboardForm(_bridges, _connection, _auth, _jobs, _scanner, _logger);
            }
            _dashboard.ShowDashboard();
        }
        catch (Exception ex)
        {
            // Any failure while building or showing the form is logged and swallowed so the tray
            // click handler never throws.
            _logger.LogError(ex, "Failed to open dashboard");
        }
    }

    private void ShowStatus()
    {
        var bridges = _bridges.ActiveBridges;
        var jobs = _jobs.GetActive();
        var msg = $"Connection: {_connection.ConnectionState}\n" +
                  $"Active Bridges: {bridges.Count}\n" +
                  $"Active Jobs: {jobs.Count}\n\n" +
                  string.Join("\n", bridges.Select(b => $"  • {b.HostName} {b.Version} [{string.Join(", ", b.SupportedActions)}]"));

        MessageBox.Show(msg, "JointLib Agent Status", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
