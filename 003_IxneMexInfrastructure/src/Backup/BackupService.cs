/*
 * Backs up, verifies, restores and copies the point-of-sale database, and keeps the backup
 * settings and the password check in the Settings table. Settings and the password hash go through
 * short-lived EF contexts from the factory. BACKUP, RESTORE and server queries go over raw
 * SqlConnections built from the holder's connection string. Verify and restore both pass through
 * DecryptToWorkAsync, which insists that this machine is the SQL Server host and locks down the
 * work folder before writing the decrypted .bak that SQL Server then reads by path. Every outcome
 * is written to BackupLog with an audit entry, and StatusAsync and IsDailyDueAsync read that log
 * back to report the last success and decide whether the daily backup is due.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Backup;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Platform;
using IxneMex.Infrastructure.Data;

namespace IxneMex.Infrastructure.Backup;

/// <summary>
/// Backup, restore and copy to removable media of the POS database.
///
/// The database is backed up server-side with BACKUP DATABASE ... TO DISK,
/// into a work folder locked down to LocalSystem, Administrators, the current
/// user and the SQL Server service account.
///
/// The backup password is never stored in the database, which holds a salted
/// hash of it only. This computer keeps a DPAPI-protected copy in the POS data
/// folder.
/// </summary>
public sealed partial class BackupService
{
    /// <summary>
    /// Enforced by SetPasswordAsync on the UTF-16 length, so an 8-character password passes and a
    /// 7-character one fails with err.backup.passwordWeak.
    /// </summary>
    public const int MinPasswordLength = 8;

    // Not secret: it only namespaces the DPAPI blob so that a key stored for
    // one product cannot be read as another's. The password is the secret.
    private static readonly byte[] Entropy = "IXNEMEX-backup-v1"u8.ToArray();

    /// <summary>
    /// The connection string is read from the holder on every use of Cs, so a changed connection is
    /// picked up by the next call.
    /// </summary>
    private readonly ConnectionHolder _holder;
    /// <summary>
    /// Each operation creates its own context from this factory and disposes it before returning,
    /// so no tracked entities are shared between calls.
    /// </summary>
    private readonly AppDbContextFactory _factory;
    /// <summary>
    /// Supplies the permission check, the user name written to logs and the terminal code for the
    /// restore audit entry.
    /// </summary>
    private readonly ISessionContext _session;
    private readonly AuditService _audit;
    private readonly IClock _clock;
    /// <summary>
    /// Called with the connection string after a restore, once the connection pools have been
    /// cleared.
    /// </summary>
    private readonly DatabaseInitializer _initializer;

    /// <summary>
    /// When dataRoot is null, a fixed subfolder of the machine-wide application data folder holds
    /// the key file, the work folder and the default backup folder; that folder is shared by all
    /// accounts on the machine.
    /// </summary>
    public BackupService(
        ConnectionHolder holder,
        AppDbContextFactory factory,
        ISessionContext session,
        AuditService audit,
        IClock clock,
        DatabaseInitializer initializer,
        string? dataRoot = null)
    {
        _holder = holder;
        _factory = factory;
        _session = session;
        _audit = audit;
        _clock = clock;
        _initializer = initializer;
        DataRoot = dataRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MELVATRO", "POS");
    }

    /// <summary>Where the per-installation backup key lives.</summary>
    public string DataRoot { get; }

    /// <summary>
    /// Holds the DPAPI blob written by StoreHere and read back by PasswordHere.
    /// </summary>
    private string KeyFile => Path.Combine(DataRoot, "backup.key");
    /// <summary>
    /// Receives the plain .bak files that SQL Server writes and reads; each one gets a fresh GUID
    /// name.
    /// </summary>
    private string WorkFolder => Path.Combine(DataRoot, "BackupWork");

    /// <summary>The first backup folder to offer on a machine that has none.</summary>
    public string DefaultFolder => Path.Combine(DataRoot, "Backups");

    /// <summary>
    /// Throws when the holder has no connection string, so every database operation below fails
    /// before opening anything if the app is not connected.
    /// </summary>
    private string Cs => _holder.ConnectionString
        ?? throw new InvalidOperationException("no connection");

    /// <summary>
    /// The configured database name, validated before it is ever quoted into a
    /// statement. The name cannot be passed as a parameter, so it must not be
    /// able to contain ours.
    /// </summary>
    private string DatabaseName
    {
        get
        {
            // Taken from the live connection string, so BACKUP, ALTER and RESTORE always name the
            // database the app is connected to.
            var name = new SqlConnectionStringBuilder(Cs).InitialCatalog;
            return SafeDatabaseName(name);
        }
    }

    // ------------------------------------------------------------------
    // Settings
    // ------------------------------------------------------------------

    public async Task<BackupSettings> GetSettingsAsync()
    {
        // Loads every backup.* setting in one query; ToDictionaryAsync throws on a duplicate key,
        // so it relies on each key appearing once.
        await using var db = _factory.CreateContext();
        var rows = await db.Settings.AsNoTracking()
            .Where(x => x.Key.StartsWith("backup."))
            .ToDictionaryAsync(x => x.Key, x => x.Value);

        var folder = rows.GetValueOrDefault("backup.folder");
        var folder2 = rows.GetValueOrDefault("backup.folder2");
        // A missing or non-numeric keep count falls back to 14; a stored number is used as it
        // stands, without the 1 to 90 range that SaveSettingsAsync enforces.
        var keep = int.TryParse(rows.GetValueOrDefault("backup.keep"), out var k) ? k : 14;
        // A value that does not parse as HH:mm falls back to 23:30.
        var daily = TimeOnly.TryParseExact(rows.GetValueOrDefault("backup.daily"), "HH:mm", out var d)
            ? d : new TimeOnly(23, 30);
        // Backups count as enabled unless the value is exactly "0", so a missing row means on.
        var enabled = rows.GetValueOrDefault("backup.enabled") != "0";
        // An empty folder gives DefaultFolder, and an empty second folder gives null, which is how
        // the empty string that SaveSettingsAsync stores for no second folder reads back.
        return new BackupSettings(
            string.IsNullOrEmpty(folder) ? DefaultFolder : folder,
            string.IsNullOrEmpty(folder2) ? null : folder2,
            keep, daily, enabled);
    }

    /// <summary>
    /// Validates everything before touching the database, then writes all five keys and the audit
    /// entry in a single SaveChanges, so the settings are stored together or not at all.
    /// </summary>
    public async Task<Result> SaveSettingsAsync(BackupSettings s)
    {
        if (!_session.Has("backup.manage")) return Result.Fail("err.permission");
        // Rejects null, empty and relative paths such as Backups or D:Backups; D:\Backups and UNC
        // paths are fully qualified.
        if (!Path.IsPathFullyQualified(s.Folder ?? "")) return Result.Fail("err.backup.folder");
        // The second folder must be a separate folder: the same path twice
        // would mean there is no second copy at all.
        if (!string.IsNullOrEmpty(s.Folder2)
            && (!Path.IsPathFullyQualified(s.Folder2) || SamePath(s.Folder2, s.Folder!)))
            return Result.Fail("err.backup.folder2");
        // Keep must be 1 to 90; with 0, Prune would skip nothing and delete every counted backup.
        if (s.Keep is < 1 or > 90) return Result.Fail("err.backup.keep");

        await using var db = _factory.CreateContext();
        // Folder cannot be null here, because a null folder already failed the
        // IsPathFullyQualified check.
        await SetAsync(db, "backup.folder", s.Folder!);
        // An empty string stores "no second folder"; GetSettingsAsync reads it back as null.
        await SetAsync(db, "backup.folder2", s.Folder2 ?? "");
        await SetAsync(db, "backup.keep", s.Keep.ToString(CultureInfo.InvariantCulture));
        await SetAsync(db, "backup.daily", s.DailyAt.ToString("HH:mm", CultureInfo.InvariantCulture));
        await SetAsync(db, "backup.enabled", s.Enabled ? "1" : "0");
        _audit.Add(db, "backup.settings.changed", "Backup",
            details: $"{s.Folder} | {s.Folder2} | keep {s.Keep} | {s.DailyAt:HH\\:mm} | {(s.Enabled ? "on" : "off")}");
        await db.SaveChangesAsync();
        return Result.Success;
    }

    /// <summary>
    /// Compares full paths ignoring case after trailing backslashes are dropped, so D:\Bak\ and
    /// d:\bak count as the same folder.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Inserts or updates the row on the tracked context without saving; the caller's
    /// SaveChangesAsync commits every change made this way.
    /// </summary>
    private static async Task SetAsync(MelvatroDbContext db, string key, string value)
    {
        var row = await db.Settings.FirstOrDefaultAsync(x => x.Key == key);
        if (row is null) db.Settings.Add(new AppSetting { Key = key, Value = value });
        else row.Value = value;
    }

    /// <summary>
    /// Sets the backup password. The database keeps a salted hash of it to
    /// check against; this computer keeps a protected copy of the password.
    /// </summary>
    public async Task<Result> SetPasswordAsync(string? current, string password, string confirm)
    {
        if (!_session.Has("backup.manage")) return Result.Fail("err.permission");
        // A null password counts as empty, so it fails the length check before it is compared with
        // confirm.
        if ((password ?? "").Length < MinPasswordLength) return Result.Fail("err.backup.passwordWeak");
        if (password != confirm) return Result.Fail("err.password.mismatch");

        await using var db = _factory.CreateContext();
        // Loaded with tracking so that SetAsync below updates this same row in place.
        var existing = await db.Settings.FirstOrDefaultAsync(x => x.Key == "backup.password.check");
        // The current password is demanded only when a non-empty hash exists; the first password,
        // or one set after the hash was emptied, needs no current one.
        if (existing is not null && !string.IsNullOrEmpty(existing.Value)
            && !PasswordHasher.Verify(current ?? "", existing.Value))
            return Result.Fail("err.backup.currentPassword");

        // Stores the salted hash under backup.password.check, the value PasswordMatchesAsync later
        // verifies against.
        await SetAsync(db, "backup.password.check", PasswordHasher.Hash(password));
        _audit.Add(db, "backup.settings.changed", "Backup",
            details: existing is null ? "password set" : "password changed");
        await db.SaveChangesAsync();

        // The local copy is written only after the hash is committed, so this computer never keeps
        // a password the database has not accepted; if the write throws, the new hash is already
        // saved.
        StoreHere(password);
        return Result.Success;
    }

    /// <summary>
    /// Remembers the password on THIS computer. Confirms it against the
    /// database first, so a wrong password is not stored here.
    /// </summary>
    public async Task<Result> RememberHereAsync(string password)
    {
        if (!_session.Has("backup.manage")) return Result.Fail("err.permission");
        // Fails when no hash is stored, so nothing can be remembered before SetPasswordAsync has
        // run.
        if (!await PasswordMatchesAsync(password)) return Result.Fail("err.backup.password");
        StoreHere(password);
        return Result.Success;
    }

    /// <summary>True when this is the backup password.</summary>
    public async Task<bool> PasswordMatchesAsync(string password)
    {
        // An empty or missing hash means no password is set, and every input is rejected, an empty
        // one included.
        await using var db = _factory.CreateContext();
        var stored = await db.Settings.AsNoTracking()
            .Where(x => x.Key == "backup.password.check")
            .Select(x => x.Value)
            .FirstOrDefaultAsync();
        return !string.IsNullOrEmpty(stored) && PasswordHasher.Verify(password ?? "", stored);
    }

    /// <summary>
    /// Creates DataRoot before the platform check, then writes the blob over any earlier key file.
    /// </summary>
    private void StoreHere(string password)
    {
        Directory.CreateDirectory(DataRoot);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Machine scope, so that any account on this machine can read it back.
        var blob = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(password), Entropy,
            DataProtectionScope.LocalMachine);
        // The whole file is replaced, so only the most recently remembered password is kept.
        File.WriteAllBytes(KeyFile, blob);
    }

    /// <summary>
    /// Returns null when there is no key file, when not on Windows, or when DPAPI cannot unprotect
    /// the blob, for instance a file from another machine; callers treat all three alike as no
    /// password here.
    /// </summary>
    private string? PasswordHere()
    {
        if (!File.Exists(KeyFile) || !OperatingSystem.IsWindows()) return null;
        try
        {
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(KeyFile), Entropy,
                DataProtectionScope.LocalMachine);
            return System.Text.Encoding.UTF8.GetString(raw);
        }
        catch (CryptographicException) { return null; }
    }

    // ------------------------------------------------------------------
    // Status
    // ------------------------------------------------------------------

    public async Task<BackupStatus> StatusAsync()
    {
        // Gathers the settings, the server's machine name, whether a hash exists, whether the
        // local copy matches it and the newest successful backup, each with its own query.
        var settings = await GetSettingsAsync();
        var server = await ServerMachineAsync();
        await using var db = _factory.CreateContext();
        // Only says that a non-empty hash exists; whether this computer holds the password is
        // worked out separately below.
        var set = await db.Settings.AsNoTracking()
            .AnyAsync(x => x.Key == "backup.password.check" && x.Value != "");
        var here = PasswordHere();
        // The local password counts only if it still verifies against the database hash, so a key
        // file left from an earlier password reads as not here.
        var hereMatches = here is not null && await PasswordMatchesAsync(here);
        // Restores and copies are left out, so last is the newest successful backup of any other
        // kind, such as a daily or a safety backup.
        var last = await db.BackupLog.AsNoTracking()
            .Where(l => l.Ok && l.Kind != BackupKind.Restore && l.Kind != BackupKind.Copy)
            .OrderByDescending(l => l.AtUtc)
            .FirstOrDefaultAsync();
        // IsServer compares SQL Server's own machine name with this one, ignoring case.
        return new BackupStatus(settings,
            string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase),
            server, set, hereMatches, last is null ? null : Row(last));
    }

    private static BackupLogRow Row(BackupLog l) => new(l.Id, l.AtUtc, l.Kind, l.Machine,
        l.UserName, l.Path, l.Size, l.DurationMs, l.Ok, l.Error);

    /// <summary>
    /// Without backup.manage an empty list comes back rather than a failure; otherwise the newest
    /// take rows, 50 by default.
    /// </summary>
    public async Task<IReadOnlyList<BackupLogRow>> LogAsync(int take = 50)
    {
        if (!_session.Has("backup.manage")) return Array.Empty<BackupLogRow>();
        await using var db = _factory.CreateContext();
        var rows = await db.BackupLog.AsNoTracking()
            .OrderByDescending(l => l.AtUtc)
            .Take(take)
            .ToListAsync();
        return rows.Select(Row).ToList();
    }

    /// <summary>
    /// The machine SQL Server is running on, which is where backups are
    /// written and restores are read. Read on the server itself so that
    /// "this computer" is answered from inside, not from the round trip.
    /// </summary>
    private async Task<string?> ServerMachineAsync()
    {
        // Opens its own connection on every call; StatusAsync calls it directly, while VerifyAsync
        // and RestoreAsync reach it through DecryptToWorkAsync.
        await using var conn = new SqlConnection(Cs);
        await conn.OpenAsync();
        await using var cmd = new SqlCommand("SELECT CONVERT(nvarchar(128), SERVERPROPERTY('MachineName'))", conn);
        return (string?)await cmd.ExecuteScalarAsync();
    }

    // ------------------------------------------------------------------
    // Backup
    // ------------------------------------------------------------------

    /// <summary>
    /// Takes a backup into the backup folder and, when one is set, a copy into the second folder.
    /// Needs no signed-in user: the daily timer and the console run call it before any login. On
    /// success Value is the new file's path; on failure it is the detail, when there is one.
    /// </summary>
    public async Task<Result<string>> BackupAsync(BackupKind kind = BackupKind.ManualBackup, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        string? raw = null;
        try
        {
            // SQL Server writes the raw backup into this machine's work folder, so only the host
            // can take one.
            if (!string.Equals(await ServerMachineAsync(), Environment.MachineName,
                StringComparison.OrdinalIgnoreCase))
                return await FailAsync(kind, "err.backup.notServer", null, sw);
            // The key file kept here must still match the database's hash, or the backup could not
            // be opened with the password everyone knows.
            var password = PasswordHere();
            if (password is null || !await PasswordMatchesAsync(password))
                return await FailAsync(kind, "err.backup.password", null, sw);

            var settings = await GetSettingsAsync();
            raw = await RawBackupAsync(ct);
            var now = _clock.UtcNow;
            // UTC in the name, so the names sort by time as Prune expects; a safety backup is marked
            // so that Prune never deletes it.
            var name = $"MELVATRO-{now:yyyyMMdd-HHmmss}{(kind == BackupKind.Safety ? "-BeforeRestore" : "")}{BackupFile.Extension}";
            Directory.CreateDirectory(settings.Folder);
            var file = Path.Combine(settings.Folder, name);
            // EncryptAsync fills in the version, size, hash, salt, rounds, chunk size and nonce.
            var info = new BackupHeader(1, now, await StoreNameAsync(), DatabaseName, AppVersion,
                kind.ToString(), Environment.MachineName, 0, "", "", 0, 0, "");
            await using (var plain = File.OpenRead(raw))
            await using (var output = File.Create(file))
                await BackupFile.EncryptAsync(plain, output, password, info, ct);

            if (!string.IsNullOrEmpty(settings.Folder2))
            {
                Directory.CreateDirectory(settings.Folder2);
                File.Copy(file, Path.Combine(settings.Folder2, name), overwrite: true);
                Prune(settings.Folder2, settings.Keep);
            }
            Prune(settings.Folder, settings.Keep);
            await LogAsync(kind, file, new FileInfo(file).Length, sw, true, null);
            return Result<string>.Success(file);
        }
        catch (Exception ex) when (ex is SqlException or IOException or UnauthorizedAccessException)
        {
            return await FailAsync(kind, "err.backup.failed", ex.Message, sw);
        }
        // The plain .bak never outlives the call, whatever happened.
        finally { if (raw is not null) File.Delete(raw); }
    }

    /// <summary>The application version, in three parts.</summary>
    private static string AppVersion => typeof(BackupService).Assembly.GetName()
        .Version?.ToString(3) ?? "";

    /// <summary>
    /// Returns an empty string when the store.name.ar setting is missing.
    /// </summary>
    private async Task<string> StoreNameAsync()
    {
        await using var db = _factory.CreateContext();
        var name = await db.Settings.AsNoTracking()
            .Where(x => x.Key == "store.name.ar")
            .Select(x => x.Value)
            .FirstOrDefaultAsync();
        return name ?? "";
    }

    /// <summary>
    /// Records the failure in BackupLog and answers with the reason. A
    /// SqlException while logging is swallowed, so that it cannot throw the
    /// user's real error away.
    /// </summary>
    private async Task<Result<string>> FailAsync(BackupKind kind, string key, string? detail, Stopwatch sw)
    {
        // Only SqlException is dropped; any other exception from logging still reaches the caller.
        // The log's error column gets detail when there is one, otherwise the key, such as
        // err.backup.noSpace.
        try { await LogAsync(kind, null, 0, sw, ok: false, detail ?? key); }
        catch (SqlException) { }
        // The detail rides in Value for callers that show or log it.
        return Result<string>.Fail(key) with { Value = detail };
    }

    /// <summary>
    /// Writes the log row and its audit entry with one SaveChanges on a fresh context, so they do
    /// not depend on any context the caller has open.
    /// </summary>
    private async Task LogAsync(BackupKind kind, string? path, long size, Stopwatch sw, bool ok, string? error)
    {
        await using var db = _factory.CreateContext();
        // The duration is the stopwatch time at this moment, cast to int, and the error is cut to
        // its first 500 characters.
        db.BackupLog.Add(new BackupLog
        {
            AtUtc = _clock.UtcNow,
            Kind = kind,
            Machine = Environment.MachineName,
            UserName = _session.User?.UserName,
            Path = path,
            Size = size,
            DurationMs = (int)sw.ElapsedMilliseconds,
            Ok = ok,
            Error = error?.Length > 500 ? error[..500] : error,
        });
        // A success becomes backup.restored, backup.copied or backup.created by kind, and any
        // failure becomes backup.failed; the entity id is the file name without its folder.
        _audit.Add(db, ok ? kind == BackupKind.Restore ? "backup.restored"
                : kind == BackupKind.Copy ? "backup.copied"
                : "backup.created" : "backup.failed",
            "Backup", path is null ? null : Path.GetFileName(path), details: $"{kind} {size} bytes {error}");
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// BACKUP DATABASE ... TO DISK = '...'. The work folder is created and
    /// locked down first, because SQL Server writes as its own account and
    /// would otherwise refuse the path.
    /// </summary>
    private async Task<string> RawBackupAsync(CancellationToken ct)
    {
        // The folder is created and locked down again on every backup, so its permissions are
        // reset before SQL Server writes to it.
        await PrepareWorkFolderAsync();
        // A GUID name means two backups never share a file.
        var raw = Path.Combine(WorkFolder, Guid.NewGuid().ToString("N") + ".bak");

        await using (var conn = new SqlConnection(Cs))
        {
            await conn.OpenAsync(ct);
            // COPY_ONLY leaves the server's own backup sequence untouched, CHECKSUM writes the
            // page checksums that VERIFYONLY and RESTORE check later, and a CommandTimeout of 0
            // lets a large backup run without a time limit.
            await using var cmd = new SqlCommand(
                "BACKUP DATABASE " + Quote(DatabaseName) + " TO DISK = @p " +
                "WITH COPY_ONLY, FORMAT, INIT, CHECKSUM, NAME = N'IXNEMEX'", conn)
            { CommandTimeout = 0 };
            cmd.Parameters.AddWithValue("@p", raw);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        return raw;
    }

    /// <summary>
    /// Doubles every closing bracket, so a]b becomes [a]]b]; the names passed here have already
    /// passed SafeDatabaseName.
    /// </summary>
    private static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// The folder SQL Server writes the .bak into, and the one it reads it back
    /// from for VERIFYONLY and RESTORE.
    /// <para>
    /// Locked down with inheritance off: LocalSystem, Administrators and the
    /// current user get full control, the SQL Server service account (when one
    /// is found) gets modify, so that no other account can write where the
    /// next backup or restore is going to trust a file.
    /// </para>
    /// </summary>
    private async Task PrepareWorkFolderAsync()
    {
        // Created before the Windows check, so on other platforms the folder exists but keeps its
        // inherited permissions.
        Directory.CreateDirectory(WorkFolder);
        if (!OperatingSystem.IsWindows()) return;

        string? service = null;
        var builder = new SqlConnectionStringBuilder(Cs);
        // For a LocalDB data source no service account is looked up, so only the three fixed
        // entries are granted.
        if (!builder.DataSource.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase))
        {
            // The account SQL Server runs as is not knowable for LocalDB; it is
            // the SQL Server's own service when one is installed.
            await using var conn = new SqlConnection(Cs);
            await conn.OpenAsync();
            // Takes the first service whose name starts with "SQL Server ("; a NULL or non-string
            // result leaves service null, and no rule is added for it.
            await using var cmd = new SqlCommand(
                "SELECT TOP 1 service_account FROM sys.dm_server_services " +
                "WHERE servicename LIKE N'SQL Server (%'", conn);
            service = await cmd.ExecuteScalarAsync() as string;
        }
        LockDown(WorkFolder, service);
    }

    /// <summary>
    /// Builds a new ACL rather than editing the current one, so every earlier entry on the folder
    /// is replaced when it is applied.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void LockDown(string folder, string? sqlServiceAccount)
    {
        var info = new DirectoryInfo(folder);
        var acl = new System.Security.AccessControl.DirectorySecurity();
        // Each rule inherits to subfolders and files, so the .bak files written inside get the
        // same access.
        void Allow(System.Security.Principal.IdentityReference who,
            System.Security.AccessControl.FileSystemRights rights) =>
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                who, rights,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit
                | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        // Turns inheritance off and discards the inherited rules instead of copying them, so only
        // the entries added here remain.
        acl.SetAccessRuleProtection(true, false);
        Allow(new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl);
        Allow(new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl);
        // The account running this process keeps full control, so it can still write, read and
        // delete the decrypted files after inheritance is cut.
        Allow(System.Security.Principal.WindowsIdentity.GetCurrent().User!,
            System.Security.AccessControl.FileSystemRights.FullControl);
        if (!string.IsNullOrEmpty(sqlServiceAccount))
        {
            try
            {
                // An account name that does not map to a SID is skipped, leaving the folder with
                // the three fixed entries only.
                var account = new System.Security.Principal.NTAccount(sqlServiceAccount)
                    .Translate(typeof(System.Security.Principal.SecurityIdentifier));
                Allow(account, System.Security.AccessControl.FileSystemRights.Modify);
            }
            catch (System.Security.Principal.IdentityNotMappedException) { }
        }
        // Applies the new ACL in one call; it throws if this process may not change the folder's
        // permissions.
        info.SetAccessControl(acl);
    }

    /// <summary>
    /// A database name may not contain what would close its bracket. Names come
    /// from configuration, but they are still quoted into SQL, so nothing
    /// outside letters, digits, '-' and '_' is accepted.
    /// </summary>
    private static string SafeDatabaseName(string name)
    {
        // Empty names, names over 128 characters and names holding anything but ASCII letters,
        // digits, hyphens and underscores throw; Pos_2 passes, while Pos Db fails on the space.
        if (name.Length is 0 or > 128 || !name.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'))
            throw new InvalidOperationException("unsupported database name");
        return name;
    }

    /// <summary>
    /// Keeps the newest <paramref name="keep"/> backups in a folder. Recovery
    /// points before a restore are kept: they are the way back from a mistake.
    /// </summary>
    public static void Prune(string folder, int keep)
    {
        // Ordinal, not culture: a locale-sensitive compare could order the
        // names differently and delete a wrong backup.
        var files = Directory.GetFiles(folder, "MELVATRO-*.nvb")
            .Where(f => !f.Contains("-BeforeRestore", StringComparison.Ordinal))
            .Select(f => new { Path = f, Name = Path.GetFileName(f) })
            .OrderByDescending(f => f.Name, StringComparer.Ordinal)
            .ToList();
        // Sorting newest-first by name relies on names that sort by time; with keep 3 and five
        // counted files, the two names that sort lowest are deleted, and BeforeRestore files are
        // never counted or deleted.
        foreach (var stale in files.Skip(keep))
        {
            // A file that is locked or may not be deleted stays in place without an error, so the
            // folder can hold more than keep files until a later prune.
            try { File.Delete(stale.Path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    // ------------------------------------------------------------------
    // Schedule
    // ------------------------------------------------------------------

    /// <summary>
    /// True on the server once the backup time has passed today, backups are
    /// enabled, the password is kept on this computer and no daily backup has
    /// succeeded today.
    /// </summary>
    public async Task<bool> IsDailyDueAsync()
    {
        // Not being the SQL Server host, backups being disabled or a missing or mismatched local
        // password each make it false before the time is looked at.
        var status = await StatusAsync();
        if (!status.IsServer || !status.Settings.Enabled || !status.PasswordHere) return false;

        // Compared in local time: with DailyAt 23:30 it is not due at 23:29, and it is due from
        // 23:30 until midnight.
        var local = _clock.UtcNow.ToLocalTime();
        if (TimeOnly.FromDateTime(local) < status.Settings.DailyAt) return false;

        // Local midnight converted to UTC, so a daily backup made any time since local midnight
        // counts, even when its UTC date is the day before.
        var since = local.Date.ToUniversalTime();
        await using var db = _factory.CreateContext();
        // Only successful Daily rows count; a failed attempt leaves it due, and another kind of
        // backup made today does not satisfy it.
        var done = await db.BackupLog.AnyAsync(l =>
            l.Kind == BackupKind.Daily && l.Ok && l.AtUtc >= since);
        return !done;
    }

    // ------------------------------------------------------------------
    // Files and verify
    // ------------------------------------------------------------------

    /// <summary>
    /// Reads the header of every .nvb in the given folders without the
    /// password. A file whose header cannot be read is still listed, with the
    /// reason, so that a damaged backup is visible rather than missing.
    /// </summary>
    public IReadOnlyList<BackupFileRow> ListFiles(params string[] folders)
    {
        var rows = new List<BackupFileRow>();
        // Empty and missing folders are skipped, and a folder named twice with different case is
        // read once.
        foreach (var folder in folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Searches the top folder only, not subfolders, and lists every .nvb whatever its
            // name, unlike the narrower pattern Prune uses.
            foreach (var path in Directory.GetFiles(folder, "*.nvb"))
            {
                BackupHeader? header = null;
                string? error = null;
                // Only these three exception types become a listed error; anything else thrown
                // while reading the header propagates.
                try
                {
                    using var stream = File.OpenRead(path);
                    header = BackupFile.ReadHeader(stream);
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException
                    or System.Text.Json.JsonException)
                {
                    error = ex.Message;
                }
                // The size comes from a separate FileInfo call, made after the read stream is
                // closed.
                rows.Add(new BackupFileRow(path, Path.GetFileName(path), folder,
                    new FileInfo(path).Length, header, error));
            }
        }
        // Files without a header have no date and sort last, after every dated backup.
        return rows
            .OrderByDescending(r => r.Header?.CreatedUtc ?? DateTime.MinValue)
            .ToList();
    }

    /// <summary>
    /// Decrypts and runs RESTORE VERIFYONLY without restoring: is this file
    /// actually readable.
    /// </summary>
    public async Task<Result<BackupHeader>> VerifyAsync(string file, string password, CancellationToken ct = default)
    {
        // Needs backup.manage; any failure key from decryption, such as err.backup.password or
        // err.backup.notServer, is returned as it is.
        if (!_session.Has("backup.manage")) return Result<BackupHeader>.Fail("err.permission");
        var (header, raw, failure) = await DecryptToWorkAsync(file, password, ct);
        if (failure is not null) return Result<BackupHeader>.Fail(failure);
        // The decrypted copy is deleted in finally on every return path, whether it verified or
        // not.
        try
        {
            await using var conn = new SqlConnection(Cs);
            await conn.OpenAsync(ct);
            // VERIFYONLY reads the whole backup and checks its page checksums without touching the
            // database; any SqlException from it is reported as a damaged file.
            await using var cmd = new SqlCommand("RESTORE VERIFYONLY FROM DISK = @p WITH CHECKSUM", conn)
            { CommandTimeout = 0 };
            cmd.Parameters.AddWithValue("@p", raw);
            await cmd.ExecuteNonQueryAsync(ct);
            // header is non-null whenever failure is null.
            return Result<BackupHeader>.Success(header!);
        }
        catch (SqlException)
        {
            return Result<BackupHeader>.Fail("err.backup.damaged");
        }
        finally { File.Delete(raw!); }
    }

    /// <summary>
    /// Decrypts a backup into the work folder in a form SQL Server can read.
    /// Checks that this is the server and that the folder is locked down
    /// before a single byte of the database is written there.
    /// </summary>
    private async Task<(BackupHeader? Header, string? Raw, string? Failure)> DecryptToWorkAsync(string file, string password, CancellationToken ct)
    {
        // A missing file fails first, before any connection is opened.
        if (!File.Exists(file)) return (null, null, "err.backup.fileMissing");
        // SQL Server reads the backup file itself, so the file has to be the
        // server's file.
        if (!string.Equals(await ServerMachineAsync(), Environment.MachineName,
            StringComparison.OrdinalIgnoreCase))
            return (null, null, "err.backup.notServer");

        await PrepareWorkFolderAsync();
        // The output goes to a new GUID-named file, never to the source or to another call's file.
        var raw = Path.Combine(WorkFolder, Guid.NewGuid().ToString("N") + ".bak");
        try
        {
            // Both streams are disposed as the try block ends, so the file is closed and flushed
            // before SQL Server opens it by path and before a catch deletes it.
            await using var input = File.OpenRead(file);
            await using var output = File.Create(raw);
            // Only BackupFile's password and damaged-data exceptions are mapped to failure keys;
            // any other exception, a cancellation among them, deletes the partial output and
            // propagates to the caller.
            var header = await BackupFile.DecryptAsync(input, output, password, ct);
            return (header, raw, null);
        }
        catch (BackupPasswordException)
        {
            // A wrong password or a damaged file deletes the partial output before the key is
            // returned, so a failing caller gets no path to clean up.
            File.Delete(raw);
            return (null, null, "err.backup.password");
        }
        catch (InvalidDataException)
        {
            File.Delete(raw);
            return (null, null, "err.backup.damaged");
        }
        catch
        {
            File.Delete(raw);
            throw;
        }
    }

    // ------------------------------------------------------------------
    // Restore
    // ------------------------------------------------------------------

    /// <summary>
    /// Restores a backup over the POS database. A safety backup of the current
    /// data is written first; if that fails, nothing is restored.
    ///
    /// <para>
    /// Pooled connections are released and the database is put in single-user
    /// mode around RESTORE. The backup's files are mapped onto the existing
    /// database's files by type and order, so a database moved to another
    /// folder can still be restored.
    /// </para>
    /// </summary>
    public async Task<Result<BackupHeader>> RestoreAsync(string file, string password, CancellationToken ct = default)
    {
        if (!_session.Has("backup.manage")) return Result<BackupHeader>.Fail("err.permission");

        // Started before decryption, so the logged duration covers decrypting, the safety backup
        // and the restore.
        var sw = Stopwatch.StartNew();
        // Decryption comes before the safety backup, so a wrong password or a damaged file fails
        // without anything else being written.
        var (header, raw, failure) = await DecryptToWorkAsync(file, password, ct);
        if (failure is not null) return Result<BackupHeader>.Fail(failure);
        // Captured up front, so that the backup log and the audit name who
        // did it.
        var user = _session.User?.UserName;

        try
        {
            // A fresh backup of the POS as it is now. If this fails the restore
            // does not happen, because that recovery point is the whole point.
            var safety = await BackupAsync(BackupKind.Safety, ct);
            // The safety backup's own reason is not passed on; the caller sees only
            // err.backup.safetyFailed.
            if (!safety.Ok) return Result<BackupHeader>.Fail("err.backup.safetyFailed");

            // Read and validated once, then reused for every statement below.
            var dbName = DatabaseName;
            // Restore needs a connection that is not pooled against the target
            // database and can switch it to single-user around the RESTORE.
            var admin = new SqlConnectionStringBuilder(Cs) { InitialCatalog = "master", Pooling = false }
                .ConnectionString;

            // Everything from the first verify to MULTI_USER runs on this one connection, which is
            // the single user once SINGLE_USER is set.
            await using (var conn = new SqlConnection(admin))
            {
                await conn.OpenAsync(ct);
                // Checked before the database is touched, so a file that fails here leaves the
                // current data and its user mode as they were.
                await Exec(conn, "RESTORE VERIFYONLY FROM DISK = @p WITH CHECKSUM", raw, ct);

                // The backup's logical files, by type so that a log goes to a
                // log file.
                var logical = new List<(string Name, string Type)>();
                // FILELISTONLY returns one row per logical file in the backup, with D in its Type
                // column for data and L for log.
                await using (var cmd = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @p", conn) { CommandTimeout = 0 })
                {
                    cmd.Parameters.AddWithValue("@p", raw);
                    await using var r = await cmd.ExecuteReaderAsync(ct);
                    while (await r.ReadAsync(ct))
                        logical.Add((r.GetString(r.GetOrdinal("LogicalName")), r.GetString(r.GetOrdinal("Type"))));
                }

                // Ordered by file_id, so the primary data file comes first and the i-th data file
                // of the backup is paired with the i-th of the live database.
                var physical = new List<(string Path, string Type)>();
                await using (var cmd = new SqlCommand(
                    "SELECT physical_name, type_desc FROM sys.master_files WHERE database_id = DB_ID(@db) " +
                    "ORDER BY file_id", conn))
                {
                    cmd.Parameters.AddWithValue("@db", dbName);
                    await using var r = await cmd.ExecuteReaderAsync(ct);
                    while (await r.ReadAsync(ct))
                        physical.Add((r.GetString(0), r.GetString(1) == "LOG" ? "L" : "D"));
                }

                var moves = new System.Text.StringBuilder();
                var parameters = new List<SqlParameter> { new("@p", raw) };
                // Data is mapped before log, pairing by position: a backup with data files A and B
                // and log C, onto a database with data file X and log Y, gives A to X, B to a new
                // file beside X named with _D1.ndf, and C to Y.
                foreach (var type in new[] { "D", "L" })
                {
                    // Logical files of any type other than D or L get no MOVE clause.
                    var logicalOfType = logical.Where(l => l.Type == type).ToList();
                    var phys = physical.Where(p => p.Type == type).ToList();
                    for (var i = 0; i < logicalOfType.Count; i++)
                    {
                        // More logical files of a type than the target has
                        // physical ones: give the extra a new file beside the
                        // first, rather than refusing the restore.
                        var target = i < phys.Count
                            ? phys[i].Path
                            : Path.Combine(Path.GetDirectoryName(phys.FirstOrDefault().Path ?? physical[0].Path)!,
                                dbName + "_" + type + i + (type == "L" ? ".ldf" : ".ndf"));
                        // Logical names and targets go in as parameters @lD0, @tD0 and so on, so
                        // no file name or path is pasted into the SQL.
                        moves.Append(CultureInfo.InvariantCulture, $", MOVE @l{type}{i} TO @t{type}{i}");
                        parameters.Add(new SqlParameter("@l" + type + i, logicalOfType[i].Name));
                        parameters.Add(new SqlParameter("@t" + type + i, target));
                    }
                }

                // Pooled connections are released before the database is
                // taken to single-user.
                SqlConnection.ClearAllPools();
                // ROLLBACK IMMEDIATE rolls back and disconnects every other session on the
                // database at once, whatever it is doing.
                await Exec(conn, "ALTER DATABASE " + Quote(dbName) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE", null, ct);
                // The try opens only after SINGLE_USER has succeeded, so MULTI_USER is sent back
                // only when the mode was actually changed.
                try
                {
                    // CHECKSUM again: the file is verified twice, never once
                    // and then trusted.
                    await using var cmd = new SqlCommand(
                        "RESTORE DATABASE " + Quote(dbName) + " FROM DISK = @p WITH REPLACE, CHECKSUM" + moves, conn)
                    { CommandTimeout = 0 };
                    // REPLACE lets the backup overwrite the existing database whatever database it
                    // came from; moves starts with a comma, so the MOVE clauses follow CHECKSUM
                    // directly.
                    cmd.Parameters.AddRange(parameters.ToArray());
                    await cmd.ExecuteNonQueryAsync(ct);
                }
                finally
                {
                    // Back to MULTI_USER even when the restore failed, so the
                    // POS is not left unable to connect.
                    await Exec(conn, "ALTER DATABASE " + Quote(dbName) + " SET MULTI_USER", null, CancellationToken.None);
                }
            }

            // Pools held connections to a database whose files have been
            // replaced.
            SqlConnection.ClearAllPools();
            // Runs after the pools are cleared, on the same connection string, and before anything
            // is written to the restored database.
            await _initializer.InitializeAsync(Cs, ct);

            // Written only now, on a fresh context, because anything written before RESTORE was
            // replaced along with the rest of the database.
            await using (var db = _factory.CreateContext())
            {
                // Logs the restored file's path and size; on this success row Error holds a note
                // naming the backup's creation time and machine.
                db.BackupLog.Add(new BackupLog
                {
                    AtUtc = _clock.UtcNow,
                    Kind = BackupKind.Restore,
                    Machine = Environment.MachineName,
                    UserName = user,
                    Path = file,
                    Size = new FileInfo(file).Length,
                    DurationMs = (int)sw.ElapsedMilliseconds,
                    Ok = true,
                    Error = $"backup of {header!.CreatedUtc:yyyy-MM-dd HH:mm} UTC from {header.Machine}",
                });
                // Added directly rather than through AuditService, with the user name captured
                // before the restore began.
                db.AuditLog.Add(new Domain.Platform.AuditEntry
                {
                    AtUtc = _clock.UtcNow,
                    UserName = user ?? "",
                    Action = "backup.restored",
                    Entity = "Backup",
                    EntityId = Path.GetFileName(file),
                    Details = $"backup of {header.CreatedUtc:yyyy-MM-dd HH:mm} UTC",
                    TerminalCode = _session.TerminalCode,
                });
                await db.SaveChangesAsync(ct);
            }
            return Result<BackupHeader>.Success(header!);
        }
        catch (SqlException ex)
        {
            // Only SqlException is caught here; the server's message is logged, and the header,
            // when decryption produced one, comes back in Value.
            await FailAsync(BackupKind.Restore, "err.backup.restoreFailed", ex.Message, sw);
            return Result<BackupHeader>.Fail("err.backup.restoreFailed") with { Value = header };
        }
        finally { File.Delete(raw!); }
    }

    private static async Task Exec(SqlConnection c, string sql, string? path,
        CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, c) { CommandTimeout = 0 };
        if (path is not null) cmd.Parameters.AddWithValue("@p", path);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ------------------------------------------------------------------
    // Copy to another computer
    // ------------------------------------------------------------------

    /// <summary>Removable drives that are ready.</summary>
    public static IReadOnlyList<RemovableDrive> RemovableDrives() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
            .Select(d => new RemovableDrive(d.RootDirectory.FullName, d.VolumeLabel, d.AvailableFreeSpace))
            .ToList();

    /// <summary>
    /// Copies an existing backup onto removable media, as it is. The copy is
    /// read back and hashed: "copied" means "arrived intact", not "the API
    /// returned".
    /// </summary>
    public async Task<Result<string>> CopyAsync(string file, string driveRoot)
    {
        if (!_session.Has("backup.manage")) return Result<string>.Fail("err.permission");
        // Started before the folder is made, so the logged duration covers the space check, the
        // copy and both hashes.
        var sw = Stopwatch.StartNew();
        try
        {
            // Copies always go into one fixed folder at the drive root, created if missing, and
            // keep the source file name.
            var folder = Path.Combine(driveRoot, "MELVATRO-Backups");
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, Path.GetFileName(file));
            // Free space on the root of driveRoot is compared with the source size; a drive with
            // less room than the file fails with err.backup.noSpace before any copying.
            if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(driveRoot))!).AvailableFreeSpace < new FileInfo(file).Length)
                return await FailAsync(BackupKind.Copy, "err.backup.noSpace", null, sw);
            // An earlier copy with the same name on the drive is replaced.
            File.Copy(file, target, overwrite: true);
            // Both files are read in full and hashed with SHA-256; any difference between the two
            // hashes fails with err.backup.copyBad.
            await using (var source = File.OpenRead(file))
            await using (var copy = File.OpenRead(target))
            {
                var sourceHash = await SHA256.HashDataAsync(source);
                var copyHash = await SHA256.HashDataAsync(copy);
                if (!sourceHash.AsSpan().SequenceEqual(copyHash))
                    return await FailAsync(BackupKind.Copy, "err.backup.copyBad", null, sw);
            }
            // On success the logged path and size are those of the copy on the drive, not of the
            // source.
            await LogAsync(BackupKind.Copy, target, new FileInfo(target).Length, sw, true, null);
            return Result<string>.Success(target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // IO and access errors, such as a drive pulled out during the copy, are logged, and
            // their message comes back in Value.
            return await FailAsync(BackupKind.Copy, "err.backup.copyFailed", ex.Message, sw);
        }
    }
}
