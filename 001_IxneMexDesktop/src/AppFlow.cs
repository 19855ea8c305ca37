/*
 * Runs start-up in a fixed order: connect to the database, register this machine as a terminal,
 * start the daily backup timer, apply the store language, run first-time setup if needed, then
 * show login. Every step after ConnectAsync needs a working database, so a failed or cancelled
 * connection or setup ends the program before later steps run. Login then hands off to the shell
 * window through the SignedIn event. BackupScheduler does its checks on the UI dispatcher, so its
 * busy flag needs no locking.
 */
using Microsoft.Extensions.DependencyInjection;
using IxneMex.Application.Platform;
using IxneMex.Desktop.Localization;
using IxneMex.Desktop.Views;
using IxneMex.Infrastructure.Backup;
using IxneMex.Infrastructure.Data;
using System.Windows;
using System.Windows.Threading;

namespace IxneMex.Desktop;

/// <summary>
/// Drives the boot sequence: connect to a server → first-run setup → login → main window.
/// </summary>
public sealed class AppFlow(
    IServiceProvider sp,
    ConnectionConfigStore config,
    DatabaseInitializer initializer,
    TerminalService terminals,
    SetupService setup,
    SettingsService settings,
    IxneMex.Application.Security.ISessionContext session)
{
    public async Task StartAsync()
    {
        // A false result means the connection window was cancelled, so nothing further can run.
        if (await ConnectAsync() is false)
        {
            Exit();
            return;
        }

        await terminals.EnsureThisTerminalAsync(Environment.MachineName);

        sp.GetRequiredService<BackupScheduler>().Start();

        // The store language is applied before setup so the setup window already shows in that
        // language.
        Loc.Instance.Apply((await settings.GetStoreAsync()).DefaultLanguage);

        if (await setup.IsRequiredAsync())
        {
            if (new SetupWindow(sp.GetRequiredService<IxneMex.Desktop.ViewModels.SetupViewModel>()).ShowDialog() is not true)
            {
                Exit();
                return;
            }

            // Applied again because setup may have changed the store's default language.
            Loc.Instance.Apply((await settings.GetStoreAsync()).DefaultLanguage);
        }

        ShowLogin();
    }

    private async Task<bool> ConnectAsync()
    {
        //  1) Environment variable — deployments / containers
        //  2) Saved configuration — normal startup after the first run
        //  3) First run            — show the connection window
        var env = ConnectionConfigStore.FromEnvironment();
        // Saved settings are read only when no environment variable is set, so a failing
        // environment string leaves the connection window without a prefill.
        var saved = env is null ? config.Load() : null;
        // Example: no environment variable and a saved configuration means the saved connection
        // string is tried.
        var cs = env ?? saved?.ToConnectionString();
        string? error = null;

        if (cs is not null)
        {
            try
            {
                await initializer.InitializeAsync(cs);
                ServerDescription = Describe(cs);
                return true;
            }
            catch (Exception ex)
            {
                App.WriteLog(ex);
                // A failed attempt does not exit; the message is shown in the connection window so
                // the operator can correct the settings.
                error = Loc.F("conn.initFailed", ex.Message);
            }
        }

        var vm = sp.GetRequiredService<IxneMex.Desktop.ViewModels.ConnectionViewModel>();
        vm.Prefill(saved, error);
        // Reached on first run or after a failed attempt; only a true dialog result counts as
        // connected.
        var ok = new ConnectionWindow(vm).ShowDialog() is true;
        if (ok)
        {
            ServerDescription = Describe(vm.ConnectedString);
        }
        return ok;
    }

    private static string Describe(string cs)
    {
        var b = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(cs);
        // Example: data source SRV\SQLEXPRESS and catalog Shop give "SRV\SQLEXPRESS / Shop".
        return $"{b.DataSource} / {b.InitialCatalog}";
    }

    /// <summary>Shows the login window, swapping to the main window on success.</summary>
    public void ShowLogin()
    {
        var vm = sp.GetRequiredService<IxneMex.Desktop.ViewModels.LoginViewModel>();
        var login = new LoginWindow(vm);

        // The user's own language, when set, replaces the store default applied during start-up.
        vm.SignedIn += (_, _) =>
        {
            //  Switch the UI language to the signed-in user's own preference
            var lang = session.User?.PreferredLanguage;
            if (lang is not null)
            {
                Loc.Instance.Apply(lang);
            }
            var shell = new ShellWindow(sp.GetRequiredService<IxneMex.Desktop.ViewModels.ShellViewModel>());
            System.Windows.Application.Current.MainWindow = shell;
            shell.Show();
            // The login closes last, after the shell has become MainWindow, so by the time the
            // Closed handler runs the session already holds a user and the program stays open.
            login.Close();
        };

        login.Closed += (_, _) =>
        {
            vm.Detach();
            // A login closed without signing in leaves the session empty, which ends the program.
            if (session.User is null)
            {
                Exit();
            }
        };

        System.Windows.Application.Current.MainWindow = login;
        login.Show();
    }

    /// <summary>
    /// Shuts down the whole WPF application, whichever window is open.
    /// </summary>
    public static void Exit() => System.Windows.Application.Current.Shutdown();

    /// <summary>Server the app is connected to, shown on the login screen.</summary>
    public string? ServerDescription { get; private set; }
}

/// <summary>
/// Takes the daily automatic backup while the application is open. It checks
/// one minute after startup and then every five minutes — the backup service's
/// due check, not the interval, is what stops a second copy being taken.
/// </summary>
public sealed class BackupScheduler(BackupService backups)
{
    /// <summary>
    /// A DispatcherTimer fires on the UI thread, the same thread that reads and sets _running.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMinutes(5)
    };

    /// <summary>
    /// Prevents a tick from starting a second check while a slow backup is still running.
    /// </summary>
    private bool _running;

    public void Start()
    {
        // Each tick runs a check; if one throws, CheckAsync logs the exception, so the timer keeps
        // running.
        _timer.Tick += async (_, _) => await CheckAsync();
        _timer.Start();

        //  First check a little after startup rather than at once, so opening the
        //  application never stalls behind a backup.
        System.Threading.Tasks.Task.Delay(TimeSpan.FromMinutes(1))
            .ContinueWith(_ => CheckAsync(),
                System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Both the timer and the delayed first call run this on the UI context, so _running is only
    /// touched from one thread.
    /// </summary>
    private async System.Threading.Tasks.Task CheckAsync()
    {
        if (_running)
        {
            return;
        }

        _running = true;
        try
        {
            if (await backups.IsDailyDueAsync())
            {
                // The backup runs on a worker thread so a long copy does not freeze the UI.
                await System.Threading.Tasks.Task.Run(() =>
                    backups.BackupAsync(IxneMex.Domain.Platform.BackupKind.Daily));
            }
        }
        catch (Exception ex)
        {
            App.WriteLog(ex);
        }
        finally
        {
            _running = false;
        }
    }
}
