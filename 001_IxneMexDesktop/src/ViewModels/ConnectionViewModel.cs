/*
 * Lets the operator point the app at a SQL Server database and confirms the server can be reached
 * before anything is changed. A connect runs in a fixed order: test the server, prepare the
 * database, save the settings, then publish the connection string. A failure at any step shows an
 * error and stops there, so settings are saved only for a database that was prepared. When every
 * step succeeds, the host learns of it through the Connected event.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Infrastructure.Data;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class ConnectionViewModel : ViewModelBase
{
    private readonly ConnectionConfigStore _config;
    private readonly DatabaseInitializer _initializer;

    public ConnectionViewModel(ConnectionConfigStore config, DatabaseInitializer initializer)
    {
        _config = config;
        _initializer = initializer;
        // Defaults for a first run with nothing saved; Prefill replaces them with the operator's
        // saved values.
        _server = ".\\SQLEXPRESS";
        _database = "IxneMex";
        _windowsAuth = true;
        _sqlUser = "";
        SqlPassword = "";
    }

    [ObservableProperty] private string _server;
    [ObservableProperty] private string _database;
    [ObservableProperty] private bool _windowsAuth;
    [ObservableProperty] private string _sqlUser;
    public string SqlPassword { get; set; }
    [ObservableProperty] private string? _status;
    public string? ConnectedString { get; private set; }

    public event EventHandler? Connected;

    /// <summary>Pre-fills what the operator saved last time.</summary>
    public void Prefill(ConnectionSettings? saved, string? error)
    {
        if (saved is not null)
        {
            Server = saved.Server;
            Database = saved.Database;
            WindowsAuth = saved.WindowsAuth;
            SqlUser = saved.SqlUser ?? "";
        }
        // Set whether or not saved settings exist, so an error from startup is shown even on a
        // first run.
        Error = error;
    }

    /// <summary>
    /// Rebuilt on every read from the current field values; a connect reads it once, so all of its
    /// steps use the same values.
    /// </summary>
    private ConnectionSettings Current =>
        new(Server, Database, WindowsAuth, SqlUser, SqlPassword);

    [RelayCommand]
    private Task TestAsync() => RunAsync(async () =>
    {
        Status = Loc.T("conn.testing");
        var result = await DatabaseInitializer.TestServerAsync(Current);
        Status = null;
        if (result.Ok) Info = Loc.T("conn.ok");
        else Error = Loc.F("conn.failed", result.Error!);
    });

    [RelayCommand]
    private Task ConnectAsync() => RunAsync(async () =>
    {
        // A blank server or database name returns at once, with no status and no error.
        if (string.IsNullOrWhiteSpace(Server) || string.IsNullOrWhiteSpace(Database)) return;

        Status = Loc.T("conn.testing");
        var settings = Current;
        // The test runs again here, so an unreachable server never reaches InitializeAsync.
        var test = await DatabaseInitializer.TestServerAsync(settings);
        if (!test.Ok)
        {
            Status = null;
            Error = Loc.F("conn.failed", test.Error!);
            return;
        }

        Status = Loc.T("conn.preparing");
        // The connection string is built once, so the same string is used to prepare the database
        // and to publish it.
        var cs = settings.ToConnectionString();
        try { await _initializer.InitializeAsync(cs); }
        catch (Exception e)
        {
            App.WriteLog(e);
            Status = null;
            Error = Loc.F("conn.initFailed", e.Message);
            return;
        }

        // A failed save (read-only folder, full disk, locked file) is a recoverable
        // condition - not a startup crash. Show it next to the connect form.
        try { _config.Save(settings); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Status = null;
            Error = Loc.F("conn.saveFailed", e.Message);
            return;
        }

        Status = null;
        // Assigned before Connected is raised, so handlers can read the string.
        ConnectedString = cs;
        Connected?.Invoke(this, EventArgs.Empty);
    });
}
