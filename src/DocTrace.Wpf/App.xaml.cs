/*
 * Starts the WPF application. It registers the Syncfusion license, picks the UI language, builds
 * the shared services, closes unfinished stamping items and then shows the main window. "--lang
 * <value>" overrides the UI language. "--demo-screenshots <dir>" moves data under dir/data, runs
 * the scripted demo and then exits; otherwise, if the first argument is an existing file, it is
 * loaded as the stamping source. If startup fails, an error box is shown and the process exits
 * with code 1. Unhandled UI-thread exceptions are logged and swallowed.
 */
using System;
using System.IO;
using System.Windows;
using DocTrace.Domain;
using DocTrace.Wpf.ViewModels;
using Serilog;

namespace DocTrace.Wpf;

public partial class App : System.Windows.Application
{
    /// <summary>Közös szolgáltatások (beállítások, naplózás, bélyegzés).</summary>
    public static DocTrace.Application.DocTraceServices Services { get; private set; } = null!;

    private string? _demoDir;
    private bool _inErrorDialog;

    protected override void OnStartup(StartupEventArgs e)
    {
        DocTrace.Application.SyncfusionLicense.RegisterFromConfig();

        // The detected language is set before services exist, so the startup error text from Loc.T
        // is still translated if construction fails.
        Loc.SetLanguage(Loc.Detect());

        var langArgIndex = Array.IndexOf(e.Args, "--lang");
        // The value is read only when one follows the flag: for ["--lang","en"], index 0 and
        // length 2 > 1 give "en", while a trailing "--lang" gives null.
        var languageOverride = langArgIndex >= 0 && e.Args.Length > langArgIndex + 1 ? e.Args[langArgIndex + 1] : null;

        base.OnStartup(e);

        DispatcherUnhandledException += OnUnhandled;

        try
        {
            var demoIndex = Array.IndexOf(e.Args, "--demo-screenshots");
            _demoDir = demoIndex >= 0 && e.Args.Length > demoIndex + 1 ? e.Args[demoIndex + 1] : null;

            // A null data path leaves the location to the services; demo mode isolates its data in
            // <dir>/data.
            Services = new DocTrace.Application.DocTraceServices(_demoDir == null ? null : Path.Combine(_demoDir, "data"));
            Services.Environment.ConfigureLogging();
            var activeUiLang = Services.Settings.ApplyUiLanguage(languageOverride);
            Log.Information("Felület nyelve: {Lang}", activeUiLang);
            Log.Information("DocTrace indul; licenc regisztrálva: {Licensed}", DocTrace.Application.SyncfusionLicense.IsRegistered);

            // Reconcile runs before any UI exists; a positive count is logged as a warning.
            var closedCount = Services.Stamping.Reconcile();
            if (closedCount > 0)
            {
                Log.Warning("Újraindításkori egyeztetés: {Count} félbemaradt elem lezárva", closedCount);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(Loc.T("A DocTrace nem tudott elindulni:\n\n") + ex.Message,
                            "DocTrace", MessageBoxButton.OK, MessageBoxImage.Error);
            // The return keeps the main window from being built after shutdown is requested.
            Shutdown(1);
            return;
        }

        var window = new MainWindow
        {
            DataContext = new MainViewModel(Services)
        };
        MainWindow = window;
        window.Show();

        if (_demoDir != null)
        {
            // The demo is queued on the dispatcher so it starts after the window is shown.
            // Shutdown follows whether the demo succeeds or fails, and failures are also written
            // to demo-error.txt in the demo folder.
            window.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await DocTrace.Wpf.Services.DemoMode.RunAsync(window, (MainViewModel)window.DataContext, _demoDir);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Demo hiba");
                    File.WriteAllText(Path.Combine(_demoDir!, "demo-error.txt"), ex.ToString());
                }

                Shutdown();
            });
        }
        else if (e.Args.Length > 0 && File.Exists(e.Args[0]))
        {
            ((MainViewModel)window.DataContext).Stamp.LoadSource(e.Args[0]);
        }
    }

    /// <summary>
    /// Setting Handled keeps the app alive. The flag stops a second dialog from stacking while the
    /// modal box pumps messages, and demo mode stays silent so the scripted run is never blocked.
    /// </summary>
    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Nem kezelt hiba");
        e.Handled = true;

        if (_inErrorDialog || _demoDir != null)
        {
            return;
        }

        _inErrorDialog = true;
        try
        {
            MessageBox.Show(Loc.T("Váratlan hiba történt:\n\n") + e.Exception.Message,
                            "DocTrace", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Reset in finally so a throwing Show cannot suppress every later dialog.
            _inErrorDialog = false;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Flushes buffered log entries to their sinks before the process ends.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
