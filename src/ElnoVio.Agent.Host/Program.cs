/*
 * Starts the desktop agent by running the Velopack install hooks, keeping to one instance per user
 * session and building a generic host whose hosted services run in the background while the
 * WinForms tray loop holds the main thread. Configuration comes from appsettings files, then
 * ELNOVIO_ environment variables, then command-line switches, after arguments containing "://" are
 * removed. When the tray context exits, the host gets ten seconds to stop and the Serilog logger
 * is flushed.
 */
using ElnoVio.Agent.Bridges;
using ElnoVio.Agent.Communication;
using ElnoVio.Agent.Core;
using ElnoVio.Agent.Detection;
using ElnoVio.Agent.Ipc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;

namespace ElnoVio.Agent.Host;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack hook processing runs before the instance check; its fast uninstall callback
        // removes the Windows integration that ApplyWindowsIntegration registers.
        Velopack.VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => WindowsIntegration.RemoveIntegration())
            .Run();

        if (!SingleInstance.TryAcquire(out var instance))
        {
            // Another instance is running — signal it, then exit.
            SingleInstance.SignalRunningInstance();
            return;
        }

        using (instance)
        {
            // Main blocks on the async method rather than being async itself, so the thread marked
            // STAThread is the one that runs the WinForms loop; the mutex and signal handle are
            // released when the agent returns.
            RunAgentAsync(args, instance).GetAwaiter().GetResult();
        }
    }

    private static async Task RunAgentAsync(string[] args, SingleInstance instance)
    {
        // The logger is built before the host so that failures while building it are recorded; the
        // file sink starts a new file each day, caps each file at 1 GiB (1024 * 1024 * 1024 bytes)
        // and keeps 30 files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: Path.Combine(GetLogPath(), "agent-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 30,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        try
        {
            Log.Information("SolbeLix Desktop Agent starting...");

            // The filtered arguments also go to the default builder, so a "://" argument never
            // reaches its command-line source either.
            var host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(ConfigurationArgs(args))
                .UseSerilog()  // Bind Serilog LoggerProvider to Microsoft.Extensions.Logging.ILoggerFactory
                .ConfigureAppConfiguration((context, config) =>
                {
                    // Desktop agent: Set explicit base path so appsettings.json is found
                    // regardless of the current working directory
                    config.SetBasePath(AppContext.BaseDirectory);
                    config.AddJsonFile("appsettings.json", optional: false);
                    config.AddJsonFile($"appsettings.{context.HostingEnvironment.EnvironmentName}.json", optional: true);
                    config.AddEnvironmentVariables(prefix: "ELNOVIO_");
                    // Sources added later override earlier ones: base file, then environment file,
                    // then ELNOVIO_ variables, then command-line switches.
                    config.AddCommandLine(ConfigurationArgs(args));

                    if (context.HostingEnvironment.IsDevelopment())
                    {
                        // User secrets are looked up by the assembly containing
                        // TrayApplicationContext and are read only in the Development environment.
                        config.AddUserSecrets<TrayApplicationContext>(optional: true);
                    }
                })
                .ConfigureServices((context, services) =>
                {
                    // The SingleInstance object is registered as an existing instance so services
                    // can receive it, while the using block in Main keeps ownership of it.
                    services.AddSingleton(instance);
                    ConfigureServices(services, context.Configuration);
                })
                .Build();

            // Apply OS-level integration before the host starts. A failing
            // registration is logged and does not prevent agent startup.
            ApplyWindowsIntegration(host.Services);

            // The host runs in the background while the UI loop owns this thread; its task is not
            // awaited here and is stopped once the tray context exits. A failure of the host is logged.
            _ = host.RunAsync().ContinueWith(t => Log.Fatal(t.Exception, "Agent host failed"), TaskContinuationOptions.OnlyOnFaulted);

            // Blocks until the tray context ends the message loop; only then does shutdown
            // continue.
            System.Windows.Forms.Application.Run(host.Services.GetRequiredService<TrayApplicationContext>());

            await host.StopAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Agent terminated unexpectedly");
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    private static string[] ConfigurationArgs(string[] args)
    {
        return args.Where(a => !a.Contains("://", StringComparison.Ordinal)).ToArray();
    }

    /// <summary>
    /// Resolving the services and both registrations share one try block, so any failure here
    /// becomes a warning instead of stopping startup.
    /// </summary>
    private static void ApplyWindowsIntegration(IServiceProvider services)
    {
        try
        {
            var windows = services.GetRequiredService<WindowsIntegration>();
            var opts = services.GetRequiredService<IOptions<AgentOptions>>().Value;
            windows.ApplyStartupPolicy(opts.StartWithWindows);
            windows.RegisterUrlProtocol(opts.RegisterUrlProtocol);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex,
                "Windows integration failed — the agent runs, but may not start by itself.");
        }
    }

    private static void ConfigureServices(IServiceCollection services, IConfiguration config)
    {
        services.Configure<AgentOptions>(config.GetSection("Agent"));

        // Detectors
        services.AddSingleton<ISoftwareDetector, TeklaDetector>();
        services.AddSingleton<ISoftwareDetector, RevitDetector>();
        services.AddSingleton<ISoftwareDetector, EtabsDetector>();
        services.AddSingleton<ISoftwareDetector, Sap2000Detector>();
        services.AddSingleton<ISoftwareDetector, CalculiXDetector>();
        services.AddSingleton<SoftwareDetectionService>();

        // Bridge factory
        services.AddSingleton<IBridgeFactory>(sp =>
        {
            // Options are read directly from the "Agent" section when the factory is first
            // resolved, so that section must exist; a relative BridgesPath such as "bridges"
            // becomes BaseDirectory\bridges.
            var opts = config.GetSection("Agent").Get<AgentOptions>()!;
            var bridgesPath = Path.IsPathRooted(opts.BridgesPath)
                ? opts.BridgesPath
                : Path.Combine(AppContext.BaseDirectory, opts.BridgesPath);
            var loggerFactory = sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
            return new DefaultBridgeFactory(bridgesPath, loggerFactory, opts.CalculiXPath);
        });

        // Core services
        services.AddSingleton<WorkspaceManager>();
        services.AddSingleton<JobTracker>();
        services.AddSingleton<BridgeManager>();
        services.AddSingleton<JobDispatcher>();
        services.AddSingleton<AddinDeploymentService>();
        services.AddSingleton<WindowsIntegration>();

        // Communication
        services.AddSingleton<CookieAuthenticator>();
        services.AddSingleton<AgentAuthService>();
        services.AddSingleton<ServerConnectionService>();
        // The hosted-service entry resolves the same singleton, so the background service that the
        // host runs is the object other services inject; the scanner and update service below
        // follow the same pattern.
        services.AddHostedService(sp => sp.GetRequiredService<ServerConnectionService>());

        services.AddSingleton<CapabilityScannerService>();
        services.AddHostedService(sp => sp.GetRequiredService<CapabilityScannerService>());

        services.AddHostedService<AppLaunchWatcher>();

        services.AddSingleton<AgentUpdateService>();
        services.AddHostedService(sp => sp.GetRequiredService<AgentUpdateService>());
        // Hosted services are started in the order they are registered, so this one starts after
        // the connection, scanner, watcher and update services.
        services.AddHostedService<AgentStartupService>();

        services.AddSingleton<TrayApplicationContext>();
    }

    private static string GetLogPath()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElnoVio", "Agent", "logs");
        // CreateDirectory does nothing if the folder already exists, so repeated starts are
        // harmless.
        Directory.CreateDirectory(path);
        return path;
    }
}
