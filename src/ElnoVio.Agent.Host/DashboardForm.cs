/*
 * Hosts an HTML dashboard page in WebView2 and keeps it in step with the agent's services by
 * pushing a JSON state snapshot to it. On load, the form creates a WebView2 environment with a
 * per-user data folder and navigates to the embedded HTML. When navigation completes, it marks
 * itself ready and posts state, and a 3-second timer reposts it while ready. The page sends back
 * JSON messages carrying cmd and key, which are routed to the bridge manager, auth service or
 * scanner before fresh state is posted. A user close only hides the window, so ShowDashboard can
 * bring the same instance back.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using ElnoVio.Agent.Communication;
using ElnoVio.Agent.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;

namespace ElnoVio.Agent.Host;

/// <summary>
/// Dashboard-ul agentului: o fereastră desktop cu carduri, status-pill + butoane per integrare.
/// UI-ul rulează în WebView2 (HTML/CSS); logica e nativă (C#).
/// </summary>
public sealed class DashboardForm : Form
{
    private readonly BridgeManager _bridges;
    private readonly ServerConnectionService _connection;
    private readonly AgentAuthService _auth;
    private readonly JobTracker _jobs;
    private readonly CapabilityScannerService _scanner;
    private readonly ILogger _logger;

    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Set only by NavigationCompleted; the timer and ShowDashboard check it so no state is posted
    /// before the page exists.
    /// </summary>
    private bool _ready;

    public DashboardForm(BridgeManager bridges, ServerConnectionService connection,
        AgentAuthService auth, JobTracker jobs, CapabilityScannerService scanner, ILogger logger)
    {
        _bridges = bridges; _connection = connection; _auth = auth; _jobs = jobs;
        _scanner = scanner; _logger = logger;

        Text = "JointLib Agent";
        Width = 960; Height = 680;
        MinimumSize = new Size(720, 480);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(15, 15, 23);
        try { Icon = LoadIcon(); } catch { /* icon optional */ }

        _web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        Controls.Add(_web);

        _timer = new System.Windows.Forms.Timer { Interval = 3000 };
        // A WinForms timer ticks on the UI thread, so PostState touches the control from the
        // thread that owns it.
        _timer.Tick += (_, _) => { if (_ready) PostState(); };

        Load += OnLoadAsync;
        FormClosing += OnFormClosing;
    }

    /// <summary>Arată fereastra dashboardului.</summary>
    public void ShowDashboard()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
        // The timer is stopped when the user hides the window, so showing it again must restart
        // it; the immediate post avoids waiting up to 3 seconds for fresh data.
        _timer.Start();
        if (_ready) PostState();
    }

    /// <summary>
    /// An async void event handler, so every failure is caught here; on failure _ready stays false
    /// and the timer never starts, leaving the window blank.
    /// </summary>
    private async void OnLoadAsync(object? sender, EventArgs e)
    {
        try
        {
            // User data folder for WebView2 under local application data; it is created first so
            // the environment has a folder to use.
            var udf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JointLib", "Agent", "WebView2");
            Directory.CreateDirectory(udf);
            var env = await CoreWebView2Environment.CreateAsync(null, udf);
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;
            _web.CoreWebView2.NavigationCompleted += (_, _) => { _ready = true; PostState(); };
            _web.CoreWebView2.NavigateToString(DashboardHtml.Html);
            _timer.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dashboard WebView2 initialisation failed");
            System.Windows.Forms.MessageBox.Show(
                "Nu s-a putut încărca panoul.\n\nWebView2 Runtime pare să lipsească — instalează-l de la " +
                "https://developer.microsoft.com/microsoft-edge/webview2/\n\nDetalii: " + ex.Message,
                "JointLib Agent", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string cmd;
        string key;
        try
        {
            // A null message falls back to an empty object, so cmd and key become empty and no
            // case matches. A non-string cmd makes GetString throw, which is also dropped
            // silently.
            using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString() ?? "{}");
            var root = doc.RootElement;
            cmd = root.TryGetProperty("cmd", out var c) ? c.GetString() ?? "" : "";
            key = root.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
        }
        catch { return; /* ignore malformed messages */ }

        // Each command finishes with PostState so the page reflects the result; exceptions from
        // the services are logged as warnings and the page keeps its last state.
        try
        {
            switch (cmd)
            {
                case "getState": PostState(); break;
                case "refresh":
                    await _bridges.RefreshBridgesAsync();
                    // RequestScan only asks for a scan; its results appear in a later post, such
                    // as the next timer tick.
                    _scanner.RequestScan();
                    PostState();
                    break;
                case "connect":
                    await _auth.SignInInteractiveAsync();
                    PostState();
                    break;
                case "signout":
                    _auth.SignOut();
                    PostState();
                    break;
                case "startBridge":
                {
                    // An unknown key finds no discovered bridge, so nothing starts, but state is
                    // still posted.
                    var b = _bridges.DiscoveredBridges.FirstOrDefault(x => x.Key == key);
                    if (b is not null) await _bridges.StartBridgeAsync(b);
                    PostState();
                    break;
                }
                case "stopBridge":
                    await _bridges.StopBridgeAsync(key);
                    PostState();
                    break;
                case "openLogs": OpenLogs(); break;
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Dashboard command '{Cmd}' failed", cmd); }
    }

    private void PostState()
    {
        // Null until EnsureCoreWebView2Async has finished, so early calls do nothing.
        if (_web.CoreWebView2 is null) return;
        try
        {
            // Lookup of running bridges by key; if two active bridges share a key, ToDictionary
            // throws and this post is skipped and logged at debug level.
            var active = _bridges.ActiveBridges.ToDictionary(b => b.Key);
            var payload = new
            {
                type = "state",
                version = typeof(DashboardForm).Assembly.GetName().Version?.ToString() ?? "1.0.0",
                machine = Environment.MachineName,
                lastSync = "chiar acum",
                jobs = _jobs.ActiveCount,
                account = new { signedIn = _auth.IsSignedIn },
                server = new { connected = _connection.IsConnected, state = _connection.ConnectionState },
                bridges = _bridges.DiscoveredBridges.Select(d =>
                {
                    // A discovered bridge with no active entry gets running false and an empty
                    // actions array, so the page always receives an array, never null.
                    active.TryGetValue(d.Key, out var b);
                    return new
                    {
                        key = d.Key,
                        host = d.HostName,
                        version = d.Version,
                        running = b?.IsRunning ?? false,
                        detected = d.SoftwareDetected,
                        actions = b?.SupportedActions?.ToArray() ?? Array.Empty<string>()
                    };
                }).ToArray()
            };
            // The page receives the snapshot as a string it must parse itself.
            _web.CoreWebView2.PostWebMessageAsString(JsonSerializer.Serialize(payload, JsonOpts));
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Dashboard PostState failed"); }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private void OpenLogs()
    {
        var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElnoVio", "Agent", "logs");
        if (Directory.Exists(p)) Process.Start("explorer.exe", p);
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a user close is turned into hide; other reasons, such as system shutdown or
        // application exit, let the form close normally.
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; _timer.Stop(); Hide(); }
    }

    private static Icon LoadIcon()
    {
        var asm = typeof(DashboardForm).Assembly;
        // The first resource whose name ends with the icon file name, compared case-insensitively,
        // is used; with none, the stock application icon is returned.
        var res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("elnovio.ico", StringComparison.OrdinalIgnoreCase));
        if (res is null) return SystemIcons.Application;
        using var s = asm.GetManifestResourceStream(res)!;
        // Requests the 32 by 32 image from the icon stream; the stream is disposed after the Icon
        // is built.
        return new Icon(s, 32, 32);
    }
}
