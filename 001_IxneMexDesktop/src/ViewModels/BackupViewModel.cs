/*
 * Runs the backup page: LoadAsync gathers the backup status, saved settings, backup files, recent
 * log, removable drives, connection details and terminals into bindable properties and
 * collections. Each command goes through RunAsync. Commands that change something call the
 * service, stop when the result fails, and then reload so the page matches the stored state.
 * Backup, verify, restore and USB copy run the service call on a worker task and show a Working
 * text until it ends. A successful restore raises RestartRequested instead of reloading.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Infrastructure.Backup;
using IxneMex.Infrastructure.Data;

namespace IxneMex.Desktop.ViewModels;

/// <summary>The backup page: where the backup and its daily run go, the
/// password for the backup file (set via the service), the backup files and
/// their log, and the terminals that use this database.</summary>
public sealed partial class BackupViewModel : ViewModelBase
{
    /// <summary>
    /// Injected once in the constructor and never reassigned; the holder is read only for its
    /// connection string.
    /// </summary>
    private readonly BackupService _backups;
    private readonly TerminalService _terminals;
    private readonly ConnectionHolder _holder;

    /// <summary>Clears the password boxes — they live in the window,
    /// which is the only thing here that may touch a PasswordBox.</summary>
    public event EventHandler? ClearPasswords;

    /// <summary>Restoring puts the database back to the way it was, so every
    /// open form is showing numbers that are no longer true; the only safe
    /// thing left is to go again from the start.</summary>
    public event EventHandler? RestartRequested;

    [ObservableProperty] private int _tab;
    [ObservableProperty] private bool _isServer;
    [ObservableProperty] private string _roleText = "";

    [ObservableProperty] private string _lastBackup = "–";
    [ObservableProperty] private string _lastBackupInfo = "";
    [ObservableProperty] private bool _lastBackupOld;
    /// <summary>
    /// Holds one of "none", "here" or "elsewhere", set in LoadAsync; SetPasswordAsync compares
    /// against "none" and the value also forms the localized text key.
    /// </summary>
    [ObservableProperty] private string _passwordState = "none";
    [ObservableProperty] private string _passwordText = "";

    [ObservableProperty] private string _folder = "";
    [ObservableProperty] private string _folder2 = "";
    [ObservableProperty] private string _keep = "14";
    [ObservableProperty] private string _dailyAt = "23:30";
    [ObservableProperty] private bool _enabled = true;

    public ObservableCollection<BackupFileItem> Files { get; } = new();
    [ObservableProperty] private BackupFileItem? _selectedFile;
    public ObservableCollection<BackupLogItem> Log { get; } = new();

    /// <summary>
    /// Plain properties with no change notification, so writing them does not update the view;
    /// ClearPasswords is how the page asks for the boxes to be emptied.
    /// </summary>
    public string CurrentPassword { get; set; } = "";
    public string NewPassword { get; set; } = "";
    public string ConfirmPassword { get; set; } = "";
    public ObservableCollection<Choice> Drives { get; } = new();
    [ObservableProperty] private string? _drive;

    public string FilePassword { get; set; } = "";
    [ObservableProperty] private bool _confirmRestore;
    [ObservableProperty] private string _working = "";

    // Where this client is pointed, and this machine's own addresses —
    // always on this page.
    [ObservableProperty] private string _serverName = "";
    [ObservableProperty] private string _databaseName = "";
    [ObservableProperty] private string _thisPc = "";
    [ObservableProperty] private string _addresses = "";

    public ObservableCollection<TerminalItem> Terminals { get; } = new();

    public BackupViewModel(BackupService backups, TerminalService terminals, ConnectionHolder holder)
    {
        _backups = backups;
        _terminals = terminals;
        _holder = holder;
        // The load task is not awaited, so the constructor returns before any data arrives and the
        // collections start empty.
        RunAsync(LoadAsync);
    }

    /// <summary>
    /// Values under 1 MiB show as whole kilobytes and larger ones as megabytes with one decimal,
    /// always with invariant digits: 500000 bytes gives "488 KB" and 5242880 gives "5.0 MB".
    /// </summary>
    private static string Size(long bytes) => bytes < 1048576
        ? (bytes / 1024.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " KB"
        : (bytes / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";

    private async Task LoadAsync()
    {
        var status = await _backups.StatusAsync();
        IsServer = status.IsServer;
        RoleText = status.IsServer
            ? Loc.T("bak.thisIsServer")
            : Loc.F("bak.serverIs", status.ServerMachine);

        var last = status.LastOk;
        if (last != null)
        {
            LastBackup = Format.Local(last.AtUtc);
            LastBackupInfo = $"{Loc.T($"bak.kind.{last.Kind}")} · {Size(last.Size)} · {last.Machine}";
            // The last good backup counts as old after 36 hours, which allows one missed daily
            // run: a backup at 23:30 UTC checked at 12:00 UTC two days later is 36.5 hours old and
            // is flagged.
            LastBackupOld = DateTime.UtcNow - last.AtUtc > TimeSpan.FromHours(36);
        }
        else
        {
            LastBackup = Loc.T("bak.never");
            LastBackupInfo = "";
            // With no successful backup on record, the page always shows the warning.
            LastBackupOld = true;
        }
        // Setting a password takes priority, then whether it is remembered on this machine decides
        // between "here" and "elsewhere".
        PasswordState = !status.PasswordSet ? "none" : status.PasswordHere ? "here" : "elsewhere";
        PasswordText = Loc.T("bak.pw." + PasswordState);

        var s = status.Settings;
        Folder = s.Folder; Folder2 = s.Folder2 ?? ""; Keep = s.Keep.ToString(System.Globalization.CultureInfo.InvariantCulture);
        DailyAt = s.DailyAt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture); Enabled = s.Enabled;

        Files.Clear();
        // Files from both folders are listed. A file with no readable header shows "–" as its
        // date, an empty kind, the unreadable label and a true last flag. A header whose kind does
        // not parse as a BackupKind gets an empty kind text.
        foreach (var f in _backups.ListFiles(s.Folder, s.Folder2))
            Files.Add(new BackupFileItem(f, f.Header is { } h ? Format.Local(h.CreatedUtc) : "–",
                f.Header is { } hh && Enum.TryParse<IxneMex.Domain.Platform.BackupKind>(hh.Kind, out var k)
                    ? Loc.T($"bak.kind.{k}") : "",
                Size(f.Size), f.Header?.StoreName ?? Loc.T("bak.unreadable"), f.Folder, f.Header is null));

        Log.Clear();
        foreach (var l in await _backups.LogAsync(50))
            Log.Add(new BackupLogItem(Format.Local(l.AtUtc), Loc.T($"bak.kind.{l.Kind}"), l.Machine,
                l.UserName ?? Loc.T("bak.system"), l.Size > 0 ? Size(l.Size) : "",
                l.Ok ? l.Error ?? Loc.T("bak.ok")
                     : (Loc.T(l.Error ?? "err.backup.failed") is var w && w.StartsWith('[') ? l.Error! : w),
                l.Ok));

        RefreshDrives();

        // Only the data source and initial catalog are taken from the connection string for
        // display.
        var conn = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(_holder.ConnectionString);
        ServerName = conn.DataSource;
        DatabaseName = conn.InitialCatalog;
        ThisPc = Environment.MachineName;
        try
        {
            var ips = await System.Net.Dns.GetHostAddressesAsync(System.Net.Dns.GetHostName());
            // Only IPv4 addresses that are not loopback are listed; a socket failure during lookup
            // leaves the list empty instead of failing the load.
            Addresses = string.Join("  ·  ", ips.Where(static a =>
                a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                !System.Net.IPAddress.IsLoopback(a)).Select(static a => a.ToString()));
        }
        catch (System.Net.Sockets.SocketException) { Addresses = ""; }

        Terminals.Clear();
        foreach (var t in await _terminals.ListAsync())
            Terminals.Add(new TerminalItem(t.Code, t.MachineName,
                t.LastSeenUtc is { } seen ? Format.Local(seen) : Loc.T("common.never"),
                t.AppVersion ?? "",
                string.Equals(t.MachineName, status.ServerMachine, StringComparison.OrdinalIgnoreCase)));
    }

    [RelayCommand]
    private void RefreshDrives()
    {
        var keep = Drive;
        Drives.Clear();
        foreach (var d in BackupService.RemovableDrives())
            Drives.Add(new Choice(d.Root, $"{d.Root} {d.Label} ({Size(d.FreeBytes)})"));
        // Keeps the previous choice if that drive is still connected, otherwise falls back to the
        // first drive, or null when none is connected.
        Drive = Drives.Any(d => d.Value == keep) ? keep : Drives.FirstOrDefault()?.Value;
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(LoadAsync);

    [RelayCommand]
    private Task SaveSettingsAsync() => RunAsync(async () =>
    {
        // Only checks that Keep parses as an integer in the current culture; the time must match
        // exactly HH:mm after trimming, so "7:30" is rejected while "07:30" passes.
        if (!int.TryParse(Keep, out var keep)) { Error = Loc.T("err.backup.keep"); return; }
        if (!TimeOnly.TryParseExact(DailyAt.Trim(), "HH:mm",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at))
        { Error = Loc.T("err.backup.time"); return; }
        // A blank second folder is saved as null rather than an empty string.
        if (!Show(await _backups.SaveSettingsAsync(new BackupSettings(
            Folder.Trim(), Folder2.Trim().Length == 0 ? null : Folder2.Trim(), keep, at, Enabled)), "common.saved")) return;
        await LoadAsync();
        Info = Loc.T("common.saved");
    });

    [RelayCommand]
    private Task SetPasswordAsync() => RunAsync(async () =>
    {
        // The current password is sent only when one is already set; for a first password it is
        // passed as null.
        if (!Show(await _backups.SetPasswordAsync(PasswordState == "none" ? null : CurrentPassword,
            NewPassword, ConfirmPassword), null)) return;
        ClearPasswords?.Invoke(this, EventArgs.Empty);
        await LoadAsync();
        Info = Loc.T("bak.pwSaved");
    });

    [RelayCommand]
    private Task RememberHereAsync() => RunAsync(async () =>
    {
        if (!Show(await _backups.RememberHereAsync(CurrentPassword), null)) return;
        ClearPasswords?.Invoke(this, EventArgs.Empty);
        await LoadAsync();
        Info = Loc.T("bak.pwRemembered");
    });

    [RelayCommand]
    private Task BackupNowAsync() => RunAsync(async () =>
    {
        // Working stays set for the whole call and the finally clears it even when the backup
        // throws.
        Working = Loc.T("bak.working");
        try
        {
            var r = await Task.Run(() => _backups.BackupAsync());
            // On failure, r.Value, when present, is appended in parentheses to the localized
            // error; on success it holds the backup path, of which only the file name is shown.
            if (!r.Ok) { Error = Loc.T(r.ErrorKey) + (r.Value is null ? "" : " (" + r.Value + ")"); return; }
            await LoadAsync();
            Info = Loc.F("bak.done", Path.GetFileName(r.Value!));
        }
        finally { Working = ""; }
    });

    [RelayCommand]
    private Task VerifyAsync() => RunAsync(async () =>
    {
        if (SelectedFile is null) { Error = Loc.T("bak.pickFile"); return; }
        Working = Loc.T("bak.verifying");
        try
        {
            var r = await Task.Run(() => _backups.VerifyAsync(SelectedFile.Row.Path, FilePassword));
            // Wraps the verify outcome in a Result so Show can report a failure; on success
            // r.Value carries the header whose store name is shown.
            if (!Show(r.Ok ? Result.Success : Result.Fail(r.ErrorKey), null)) return;
            Info = Loc.F("bak.verified", SelectedFile.Date, r.Value!.StoreName);
        }
        finally { Working = ""; }
    });

    [RelayCommand]
    private Task RestoreAsync() => RunAsync(async () =>
    {
        if (SelectedFile is null) { Error = Loc.T("bak.pickFile"); return; }
        if (!ConfirmRestore) { Error = Loc.T("bak.confirmFirst"); return; }
        Working = Loc.T("bak.restoring");
        try
        {
            // Restore needs both a selected file and the ticked confirmation; the file password is
            // passed as typed.
            var r = await Task.Run(() => _backups.RestoreAsync(SelectedFile.Row.Path, FilePassword));
            if (!r.Ok) { Error = Loc.T(r.ErrorKey); return; }
            // The confirmation is unticked and the password boxes cleared before the restart is
            // requested, so neither carries over. No reload follows because the restart replaces
            // the page.
            ConfirmRestore = false;
            ClearPasswords?.Invoke(this, EventArgs.Empty);
            Info = Loc.F("bak.restored", SelectedFile.Date);
            RestartRequested?.Invoke(this, EventArgs.Empty);
        }
        finally { Working = ""; }
    });

    [RelayCommand]
    private Task CopyToUsbAsync() => RunAsync(async () =>
    {
        if (SelectedFile is null) { Error = Loc.T("bak.pickFile"); return; }
        if (Drive is null) { Error = Loc.T("bak.noUsb"); return; }
        // Copies the selected file to the chosen drive root; on success r.Value holds the text
        // shown in the copied message.
        var r = await Task.Run(() => _backups.CopyAsync(SelectedFile.Row.Path, Drive));
        if (!r.Ok) { Error = Loc.T(r.ErrorKey) + (r.Value is null ? "" : " (" + r.Value + ")"); return; }
        await LoadAsync();
        Info = Loc.F("bak.copied", r.Value!);
    });
}
