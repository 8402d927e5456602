using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ElnoVio.Agent.Host;

/// <summary>
/// Per-user Windows plumbing that makes the agent feel like a native app rather than a tool you have to
/// remember to launch:
///
///   • autostart with Windows — <c>HKCU\…\CurrentVersion\Run</c> (reversible, no elevation)
///   • the <c>jointlib://</c> URL scheme — <c>HKCU\Software\Classes\jointlib</c> (HKCU, not HKLM, so no UAC
///     prompt on locked-down machines)
///
/// Everything is per-user: the agent runs as the signed-in user and never needs admin, so writing HKLM
/// would just add a UAC dialog for no benefit. Cleanup is best-effort — if the registry keys linger
/// they're harmless (a Run entry pointing at a deleted exe silently does nothing).
/// </summary>
public sealed class WindowsIntegration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "JointLibAgent";
    public const string UrlScheme = "jointlib";
    private readonly ILogger<WindowsIntegration> _logger;

    public WindowsIntegration(ILogger<WindowsIntegration> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Full path of the running agent executable (falls back to the entry-assembly location when hosted).
    /// </summary>
    private static string ExePath =>
        Environment.ProcessPath ?? System.Reflection.Assembly.GetEntryAssembly()!.Location;

    /// <summary>A marker file that survives updates, so "the user turned autostart off" can outlast an
    /// upgrade without us fighting the Run key on every start.</summary>
    private static string OptOutMarker => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElnoVio", "Agent", "no-autostart.marker");

    /// <summary>Whether the Run key holds a non-empty value for the agent.</summary>
    public bool IsStartupEnabled()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            var value = run?.GetValue(RunValueName) as string;
            // A missing key, a missing value, a non-string value or an empty string all count as
            // disabled. Read errors also report disabled.
            return value is { Length: > 0 };
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read the Run key");
            return false;
        }
    }

    /// <summary>True if the user explicitly switched autostart off at some point.</summary>
    public bool HasOptedOut()
    {
        // Any I/O failure counts as not opted out, so the startup policy may re-add the Run value.
        try { return File.Exists(OptOutMarker); }
        catch { return false; }
    }

    /// <summary>
    /// Turns autostart on (writing the Run value) or off (deleting it + leaving the opt-out marker).
    /// The opt-out is what stops <see cref="ApplyStartupPolicy"/> from re-adding it on the next start.
    /// Returns false if the registry write failed — the caller can warn rather than silently no-op.
    /// </summary>
    public bool SetStartupEnabled(bool enabled)
    {
        try
        {
            // CreateSubKey creates the Run key if it is absent instead of failing.
            using var run = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
                            ?? throw new InvalidOperationException($@"HKCU\{RunKeyPath} is not writable.");

            if (enabled)
            {
                // Quoting the path guards against spaces ("C:\Program Files\…" would otherwise be cut at the
                // first space by the Run key's own parsing).
                run.SetValue(RunValueName, $"\"{ExePath}\"", RegistryValueKind.String);
                // Enabling clears the opt-out marker. Otherwise ApplyStartupPolicy would keep
                // skipping even though the user turned autostart back on.
                DeleteOptOutMarker();
                _logger.LogInformation("Autostart enabled → {Path}", ExePath);
            }
            else
            {
                run.DeleteValue(RunValueName, throwOnMissingValue: false);
                // If writing the marker throws, the Run value is already deleted but false is
                // returned. The tray then re-checks the box even though autostart is off until the
                // next policy run.
                WriteOptOutMarker();
                _logger.LogInformation("Autostart disabled by the user.");
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not change the autostart setting");
            return false;
        }
    }

    /// <summary>
    /// Makes the Run key match the configured default + the user's stated preference. Runs once per start:
    ///   • configured on, no opt-out marker → ensure the value is present (heals after a manual deletion)
    ///   • configured on, opt-out marker present → respect the user, do nothing
    ///   • configured off → never touch an existing user-added Run value (the user may have enabled it
    ///     out-of-band and we shouldn't fight them); just don't add ours
    /// </summary>
    public void ApplyStartupPolicy(bool configuredDefault)
    {
        // Leaving the key alone here means a configured-off install neither adds nor removes an
        // existing Run value.
        if (!configuredDefault)
        {
            _logger.LogDebug("Autostart is off in configuration — leaving the Run key alone.");
            return;
        }
        if (HasOptedOut())
        {
            _logger.LogDebug("Autostart skipped — the user turned it off.");
            return;
        }

        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            var current = run?.GetValue(RunValueName) as string;
            var expected = $"\"{ExePath}\"";
            // The comparison ignores case because Windows paths are case-insensitive, so a path
            // that differs only in case does not cause a rewrite.
            if (string.Equals(current, expected, StringComparison.OrdinalIgnoreCase))
                return; // already correct — common case after a clean install

            // Either missing or pointing at an old install location (e.g. the exe moved after an update,
            // or the user reinstalled to D:\ after first running from C:\) — point it at where we are now.
            SetStartupEnabled(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not apply the autostart policy");
        }
    }

    private static void WriteOptOutMarker()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(OptOutMarker)!);
        // Only the marker's existence matters; its text is for a person reading the file.
        File.WriteAllText(OptOutMarker, $"Autostart dezactivat din meniul tray la {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}.");
    }

    private static void DeleteOptOutMarker()
    {
        try
        {
            if (File.Exists(OptOutMarker)) File.Delete(OptOutMarker);
        }
        catch { /* marker is best-effort; a stale one just means autostart stays off until the user re-enables */ }
    }

    /// <summary>
    /// Registers <c>jointlib://</c> under <c>HKCU\Software\Classes</c> so the browser hands control to
    /// the agent EXE. All keys live under HKEY_CURRENT_USER, not requiring elevation.
    /// </summary>
    public void RegisterUrlProtocol(bool enabled)
    {
        if (!enabled)
        {
            _logger.LogDebug("URL protocol registration is off in configuration.");
            return;
        }

        try
        {
            // HKCU\Software\Classes\jointlib\URL Protocol= (empty string is required for the
            // browser to recognise this as a URL handler rather than just a registry name)
            using var root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{UrlScheme}", writable: true)
                              ?? throw new InvalidOperationException("Could not create the scheme key.");
            // The empty value name sets the key's default value.
            root.SetValue("", "URL:JointLib Agent Protocol", RegistryValueKind.String);
            root.SetValue("URL Protocol", "", RegistryValueKind.String);

            // DefaultIcon → same exe
            using (var defaultIcon = root.CreateSubKey("DefaultIcon", writable: true))
            {
                // ",0" selects the first icon resource in the exe.
                defaultIcon?.SetValue("", $"\"{ExePath}\",0", RegistryValueKind.String);
            }

            // shell\open\command → "path\to\agent.exe" "%1"
            //   %1 substitutes the full URL the browser handed us.
            using (var openCmd = root.CreateSubKey(@"shell\open\command", writable: true))
            {
                // "%1" is quoted so a URL with spaces reaches the exe as a single argument.
                openCmd?.SetValue("", $"\"{ExePath}\" \"%1\"", RegistryValueKind.String);
                _logger.LogInformation("URL scheme {Scheme}:// registered → {Path}", UrlScheme, ExePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not register the {Scheme}:// scheme", UrlScheme);
        }
    }

    /// <summary>
    /// Best-effort cleanup. Removes every key this class added under HKCU, plus the opt-out marker.
    /// </summary>
    public static void RemoveIntegration()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            run?.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        catch { /* best-effort */ }

        // DeleteSubKeyTree removes DefaultIcon and shell\open\command along with the scheme key.
        try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{UrlScheme}", throwOnMissingSubKey: false); }
        catch { /* best-effort */ }

        try
        {
            if (File.Exists(OptOutMarker)) File.Delete(OptOutMarker);
        }
        catch { }
    }
}
