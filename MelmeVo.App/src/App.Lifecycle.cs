/*
 * Starts and stops the WPF application. One running copy is kept per executable path using named
 * OS events: a second launch signals the first to bring its window forward and exits, and a launch
 * with --quit signals the running copy to shut down. The first copy sets up file logging and
 * global exception handlers, builds a dependency-injection host with the app's services, pages and
 * view models, initialises the member session and bootstrap, then shows the main window. A
 * .running file written at start and deleted in OnExit lets the next start detect a session that
 * never reached OnExit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelmeVo.App.Controls;
using MelmeVo.App.Localization;
using MelmeVo.App.Services;
using MelmeVo.App.ViewModels;
using MelmeVo.App.Views;
using MelmeVo.App.Views.Pages;
using MelmeVo.Core.Abstractions;
using MelmeVo.Infrastructure;
using MelmeVo.Infrastructure.Common;
using MelmeVo.Infrastructure.Proxy;
using MelmeVo.Stubs.VpnEngine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace MelmeVo.App;

public partial class App : Application
{
    /// <summary>
    /// Built in OnStartup; stays null when startup returned early for --quit or a second instance,
    /// which OnExit checks before any cleanup.
    /// </summary>
    private IHost _host;
    /// <summary>
    /// Named auto-reset event owned by the first instance; later launches set it to ask that
    /// instance to show its window.
    /// </summary>
    private EventWaitHandle _singleInstanceEvent;
    /// <summary>
    /// Set by a --quit launch; its listener thread waits on it only once.
    /// </summary>
    private EventWaitHandle _quitEvent;
    /// <summary>
    /// Path of the .running file; stays null if startup returned before logging was set up, so
    /// OnExit skips the delete.
    /// </summary>
    private string _dirtyExitSentinel;

    /// <summary>
    /// Writes one identifying line per session plus the list of active network interfaces; any
    /// failure is logged as a warning so it never stops startup.
    /// </summary>
    private static void LogStartupBanner()
    {
        try
        {
            // First 8 hex characters of a dash-free GUID, enough to tell sessions apart within a
            // shared daily log file.
            var sessionId = Guid.NewGuid().ToString("N").Substring(0, 8);
            var version = typeof(App).Assembly.GetName().Version?.ToString() ?? "?";
            bool isAdmin;
            using (var identity = WindowsIdentity.GetCurrent())
            {
                isAdmin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            Log.Information("=== MelmeVo session {SessionId} pid={Pid} version={Version} os={Os} arch={Arch} admin={Admin} lang={Lang} ===",
                sessionId, Environment.ProcessId, version, Environment.OSVersion.VersionString,
                RuntimeInformation.OSArchitecture, isAdmin, CultureInfo.CurrentUICulture.Name);
            // The query is lazy and only runs inside string.Join, which is still within the try
            // block.
            IEnumerable<string> nics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => $"{n.Name}({n.NetworkInterfaceType})");
            Log.Information("Network interfaces up: {Nics}", string.Join(", ", nics));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Startup banner failed");
        }
    }

    /// <summary>
    /// async void, so exceptions after the first await are posted to the WPF dispatcher and reach
    /// the DispatcherUnhandledException handler registered below.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Hashing the path gives each install folder its own names while all launches of one
        // executable share them; the 32-character hex digest also keeps path separators out of the
        // kernel object name.
        var instanceName = "MelmeVo_" + Md5(Environment.ProcessPath ?? "MelmeVo");
        var quitName = instanceName + "_quit";

        // A --quit launch only signals the running copy, if one exists, and exits without starting
        // anything; failures are ignored because there may be nothing to signal.
        if (e.Args.Any(a => string.Equals(a, "--quit", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                if (EventWaitHandle.TryOpenExisting(quitName, out var quit))
                {
                    quit.Set();
                    quit.Dispose();
                }
            }
            catch
            {
            }
            Shutdown();
            return;
        }

        // createdNew is false when another process already holds the name; setting the event wakes
        // that process's listener thread, and this process exits.
        _singleInstanceEvent = new EventWaitHandle(false, EventResetMode.AutoReset, instanceName, out var createdNew);
        if (!createdNew)
        {
            _singleInstanceEvent.Set();
            Shutdown();
            return;
        }
        _quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, quitName, out _);
        // Listeners start before the host exists; the window callback tolerates a null _host.
        StartSingleInstanceListener();
        StartQuitListener();

        base.OnStartup(e);

        var logDir = AppPaths.LogDir;
        Directory.CreateDirectory(logDir);
        // Native output goes to its own file, set up before the Serilog logger exists.
        NativeOutput.RedirectToFile(Path.Combine(logDir, "native.log"));

        // This switch alone decides the level, starting at Information and moving to Debug when
        // verbose logging is turned on; the file sink's Verbose restriction filters nothing
        // further.
        var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
        LogControl.VerboseChanged += verbose =>
            levelSwitch.MinimumLevel = verbose ? LogEventLevel.Debug : LogEventLevel.Information;

        // Files are named app- followed by the date, rolled daily and again at 20 MiB, with 14
        // kept; {Component} comes from ShortSourceContextEnricher.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(levelSwitch)
            .Enrich.FromLogContext()
            .Enrich.With(new ShortSourceContextEnricher())
            .WriteTo.File(
                Path.Combine(logDir, "app-.log"),
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{Component}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 20 * 1024 * 1024,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 14)
            .CreateLogger();

        // Must run after Log.Logger is assigned or the banner would go to the default silent
        // logger.
        LogStartupBanner();

        _dirtyExitSentinel = Path.Combine(logDir, ".running");
        // A leftover file means the previous process never reached the delete in OnExit, for
        // example after a crash or kill.
        if (File.Exists(_dirtyExitSentinel))
        {
            Log.Warning("Previous session exited abnormally (dirty-shutdown sentinel present)");
        }
        try
        {
            // Holds this process id; a write failure only loses the dirty-exit warning on the next
            // start.
            File.WriteAllText(_dirtyExitSentinel, Environment.ProcessId.ToString());
        }
        catch
        {
        }

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Log.Fatal(args.ExceptionObject as Exception, "Unhandled exception on background thread (terminating={Terminating})", args.IsTerminating);
            // Flushed here because a terminating exception can end the process without OnExit
            // running.
            Log.CloseAndFlush();
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Unobserved task exception");
            args.SetObserved();
        };

        // Binding warnings go to binding.log; AutoFlush writes each trace line without an explicit
        // flush.
        var bindingListener = new TextWriterTraceListener(Path.Combine(logDir, "binding.log"));
        PresentationTraceSources.Refresh();
        PresentationTraceSources.DataBindingSource.Listeners.Add(bindingListener);
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;
        Trace.AutoFlush = true;

        DispatcherUnhandledException += (_, args) =>
        {
            // Type name plus local time, e.g. "NullReferenceException@142305", shown to the user
            // and logged so a report can be matched to the log.
            var reference = $"{args.Exception.GetType().Name}@{DateTime.Now:HHmmss}";
            Log.Error(args.Exception, "Unhandled UI exception (ref={Ref})", reference);
            var title = Loc.S("common_error");
            var message = $"{Loc.S("app_unexpected_error")}\n\n{Loc.S("app_error_ref")}: {reference}";
            try
            {
                // If the app's own dialog throws, for example because the window is unusable, the
                // plain MessageBox is the fallback.
                AppDialog.Show(message, title, null);
            }
            catch
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Marking it handled keeps the application running after the error.
            args.Handled = true;
        };

        // appsettings.json sits beside the program, whatever folder it was started from.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
        // Host logging goes only through Serilog; false leaves Log.Logger undisposed by the host,
        // since OnExit disposes the host before calling CloseAndFlush.
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(Log.Logger, false);
        DependencyInjection.AddInfrastructure(builder.Services, false);
        // The native engine, TUN adapter and route table are stand-ins here (stubs/VpnEngine).
        builder.Services.AddVpnEngineStandIn();

        // Singletons share one instance for the app's life; transient pages and view models are
        // created anew on each resolution, while HomeViewModel and MainWindowViewModel are
        // singletons and keep their state.
        builder.Services.AddSingleton<INavigationService, NavigationService>();
        builder.Services.AddSingleton<IPageFactory, PageFactory>();
        builder.Services.AddSingleton<ISelectedLineService, SelectedLineService>();
        builder.Services.AddSingleton<ICatalogRefreshService, CatalogRefreshService>();
        builder.Services.AddSingleton<ClockChangeMonitor>();
        builder.Services.AddSingleton<INoticeService, NoticeService>();
        builder.Services.AddHostedService<BackgroundRefreshService>();
        builder.Services.AddSingleton<LanguageManager>();
        builder.Services.AddSingleton<UpgradeCoordinator>();
        builder.Services.AddSingleton<ReferralPromotionService>();
        builder.Services.AddSingleton<IPurchaseInteraction, PurchaseInteraction>();

        builder.Services.AddSingleton<MainWindowViewModel>();
        builder.Services.AddSingleton<MainWindow>();
        builder.Services.AddTransient<LoginViewModel>();
        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<RegisterViewModel>();
        builder.Services.AddTransient<RegisterPage>();
        builder.Services.AddTransient<AccountViewModel>();
        builder.Services.AddTransient<AccountPage>();
        builder.Services.AddTransient<ChangePasswordViewModel>();
        builder.Services.AddTransient<ChangePasswordPage>();
        builder.Services.AddTransient<DeleteAccountViewModel>();
        builder.Services.AddTransient<DeleteAccountPage>();
        builder.Services.AddSingleton<HomeViewModel>();
        builder.Services.AddTransient<HomePage>();
        builder.Services.AddTransient<LineListViewModel>();
        builder.Services.AddTransient<LinePage>();
        builder.Services.AddTransient<SubscriptionViewModel>();
        builder.Services.AddTransient<SubscriptionPage>();
        builder.Services.AddTransient<ShareViewModel>();
        builder.Services.AddTransient<SharePage>();
        builder.Services.AddTransient<SettingViewModel>();
        builder.Services.AddTransient<SettingPage>();

        _host = builder.Build();
        // Starts hosted services such as BackgroundRefreshService.
        await _host.StartAsync(default);

        try
        {
            // GetService returns null when no routing manager is registered; a failure here is
            // only logged.
            _host.Services.GetService<IRoutingManager>()?.ReconcileOnStartup();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "TCP tuning reconcile on startup failed");
        }

        // Language is applied before the main window is resolved.
        _host.Services.GetRequiredService<LanguageManager>().Apply();
        // Resolving creates the singleton now rather than on first use; the container keeps the
        // instance.
        _host.Services.GetRequiredService<UpgradeCoordinator>();
        var referralPromotion = _host.Services.GetRequiredService<ReferralPromotionService>();
        _host.Services.GetRequiredService<ClockChangeMonitor>().Start();

        // Session first, then bootstrap, both awaited before the window is created.
        await _host.Services.GetRequiredService<IMemberSession>().InitAsync(default);
        await _host.Services.GetRequiredService<IAppBootstrap>().InitAsync(default);

        Log.Information("MelmeVo started (real backend)");
        var mainWindow = _host.Services.GetRequiredService<MainWindow>();
        referralPromotion.Attach(mainWindow);
        mainWindow.Show();

        // Discarded on purpose; WarmUpCatalogsAsync catches its own exceptions, so no fault goes
        // unobserved.
        _ = WarmUpCatalogsAsync(_host.Services);
    }

    /// <summary>
    /// Requests lines, products and share data in parallel; if any call fails, WhenAll rethrows one
    /// exception and a single warning is logged.
    /// </summary>
    private static async Task WarmUpCatalogsAsync(IServiceProvider sp)
    {
        try
        {
            var lines = sp.GetRequiredService<ILineRepository>();
            var products = sp.GetRequiredService<IProductRepository>();
            var share = sp.GetRequiredService<IShareRepository>();
            await Task.WhenAll(
                lines.GetLinesAsync(false, default),
                products.GetProductsAsync(false, default),
                share.GetShareAsync(false, default));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Catalog pre-warm failed");
        }
    }

    /// <summary>
    /// Background thread that loops forever on the event and marshals each signal to the UI thread;
    /// IsBackground keeps it from holding the process open. Toggling Topmost brings the window in
    /// front of other applications.
    /// </summary>
    private void StartSingleInstanceListener()
    {
        var handle = _singleInstanceEvent;
        new Thread(() =>
        {
            while (handle.WaitOne())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var window = _host?.Services.GetService<MainWindow>();
                    if (window != null)
                    {
                        if (window.WindowState == WindowState.Minimized)
                        {
                            window.WindowState = WindowState.Normal;
                        }
                        window.Show();
                        window.Activate();
                        window.Topmost = true;
                        window.Topmost = false;
                    }
                }));
            }
        })
        { IsBackground = true }.Start();
    }

    /// <summary>
    /// Waits once; Shutdown on the dispatcher leads to OnExit.
    /// </summary>
    private void StartQuitListener()
    {
        var handle = _quitEvent;
        new Thread(() =>
        {
            if (handle.WaitOne())
            {
                Log.Information("Received external --quit signal; shutting down cleanly");
                Dispatcher.BeginInvoke(new Action(() => Shutdown()));
            }
        })
        { IsBackground = true }.Start();
    }

    /// <summary>
    /// Lowercase hex of the UTF-8 bytes' MD5, always 32 characters.
    /// </summary>
    private static string Md5(string s)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(s));
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
        {
            sb.Append(b.ToString("x2"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Connection cleanup runs first while host services still exist, then the host stops with a
    /// 5-second timeout, the sentinel is deleted, and the log is flushed last so every message
    /// above is written.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        if (_host != null)
        {
            try
            {
                var connection = _host.Services.GetService<IConnectionManager>();
                Log.Information("OnExit: shutdown cleanup (conn={HasConn})", connection != null);
                connection?.ShutdownCleanup();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "OnExit: shutdown cleanup failed");
            }
            try
            {
                _host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
                _host.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "OnExit: host stop failed");
            }
        }
        Log.Information("MelmeVo exiting");
        if (_dirtyExitSentinel != null)
        {
            try
            {
                File.Delete(_dirtyExitSentinel);
            }
            catch
            {
            }
        }
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
