/*
 * Runs the licence check for one till on the machine code it is given, and lets managers activate,
 * remove and list licences. Each method opens its own database context. EvaluateAsync merges
 * sealed anchor dates from the settings table and a local file, taking the earliest trial start
 * and the latest seen date. It passes them to LicenseRules.Evaluate and writes both dates back to
 * both stores, unless the clock was found set back. Activation and removal need the
 * settings.manage permission and add an audit entry in the same save as the change.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Platform;

namespace IxneMex.Application.Licensing;

/// <summary>
/// Whether this till may run.
///
/// The trial start and the last date the till has seen are stored sealed, both
/// in the database and in a local file, so clearing one of them does not
/// restart the trial. A licence is stored per machine code and checked against
/// the public key.
/// </summary>
public sealed class LicenseService(
    IAppDbContextFactory factory, ISessionContext session, AuditService audit,
    IClock clock, string machineCode, string? localFolder,
    string publicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHV6j8P18CVFSGtXlhL3HiQ07X9ZB0VidXFoYfBKuctGeGJgQXaCnSJ91AG7hnwGO/a2nUh0WBuxU6muaOcRUYw==")
{
    public string MachineCode { get; } = machineCode;
    /// <summary>
    /// The normalised code forms the settings key, so spelling variants of one machine share a
    /// single row.
    /// </summary>
    private string Code => IxneMex.Application.Licensing.MachineCode.Normalize(MachineCode);
    /// <summary>
    /// UTC is converted to local time before the date is taken, so the day changes at local
    /// midnight.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(clock.UtcNow.ToLocalTime());
    private string? LocalFile => localFolder is null ? null : Path.Combine(localFolder, "license.dat");

    public const string TrialKey = "license.trial";
    public const string SeenKey = "license.seen";
    /// <summary>
    /// Rows are keyed as KeyPrefix plus the normalised code; ListAsync finds them all by this
    /// prefix.
    /// </summary>
    public const string KeyPrefix = "license.key.";

    /// <summary>Reads the licence and records the anchor dates as sealed data.</summary>
    public async Task<LicenseEvaluation> EvaluateAsync()
    {
        await using var db = factory.Create();
        var rows = await db.Settings
            .Where(s => s.Key == TrialKey || s.Key == SeenKey || s.Key == KeyPrefix + Code)
            .ToListAsync();

        var local = ReadLocal();
        // When neither store holds a trial date that opens, today becomes the trial start and is
        // saved below, so the first run starts the trial.
        var trial = Min(LicenseRules.Open(rows.FirstOrDefault(r => r.Key == TrialKey)?.Value), local.trial) ?? Today;
        // On a first run seen stays null, and the clock-back check is skipped.
        var seen = Max(LicenseRules.Open(rows.FirstOrDefault(r => r.Key == SeenKey)?.Value), local.seen);
        // When Read gives null, Evaluate treats the till as having no licence and reads the trial
        // instead.
        var license = LicenseKey.Read(rows.FirstOrDefault(r => r.Key == KeyPrefix + Code)?.Value, publicKey);

        var result = LicenseRules.Evaluate(license, MachineCode, Today, trial, seen);

        // Nothing is written on ClockBack, so the set-back date never lowers the stored watermark.
        if (result.State != LicenseState.ClockBack)
        {
            // Max with a non-null Today is never null.
            var newSeen = Max(seen, Today)!.Value;
            Upsert(db, rows, TrialKey, LicenseRules.Seal(trial));
            Upsert(db, rows, SeenKey, LicenseRules.Seal(newSeen));
            await db.SaveChangesAsync();
            // The file is written only after the save succeeds, since a failed save throws first.
            WriteLocal(trial, newSeen);
        }

        return result;
    }

    public async Task<Result<LicenseData>> ActivateAsync(string key)
    {
        if (!session.Has("settings.manage")) return Result<LicenseData>.Fail("err.permission");
        // An empty public key cannot verify any key.
        if (publicKey.Length == 0) return Result<LicenseData>.Fail("err.license.notReady");

        var data = LicenseKey.Read(key, publicKey);
        if (data is null) return Result<LicenseData>.Fail("err.license.invalid");
        if (IxneMex.Application.Licensing.MachineCode.Normalize(data.MachineCode) != Code)
            return Result<LicenseData>.Fail("err.license.machine");
        // A licence still within its grace days is accepted here; only one past grace is refused.
        if (!data.Lifetime && data.EndsOn.AddDays(LicenseRules.GraceDays) < Today)
            return Result<LicenseData>.Fail("err.license.expired");

        await using var db = factory.Create();
        var rows = await db.Settings.Where(s => s.Key == KeyPrefix + Code).ToListAsync();
        // The key is stored with all whitespace removed, under this till's code, replacing any
        // earlier key.
        Upsert(db, rows, KeyPrefix + Code, new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray()));
        audit.Add(db, "license.activated", "License", data.Id,
            $"{data.Customer} · {MachineCode} · {(data.Lifetime ? "lifetime" : data.EndsOn.ToString("yyyy-MM-dd"))}");
        await db.SaveChangesAsync();
        return Result<LicenseData>.Success(data);
    }

    public async Task<Result> RemoveAsync()
    {
        if (!session.Has("settings.manage")) return Result.Fail("err.permission");
        await using var db = factory.Create();
        var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == KeyPrefix + Code);
        // Removing when nothing is stored succeeds without an audit entry.
        if (row is null) return Result.Success;
        db.Settings.Remove(row);
        audit.Add(db, "license.removed", "License", MachineCode);
        await db.SaveChangesAsync();
        return Result.Success;
    }

    /// <summary>
    /// Every licence stored in the database that verifies, with what the
    /// software makes of it today. Each is read against its own machine code,
    /// with no trial or clock history.
    /// </summary>
    public async Task<IReadOnlyList<TillLicense>> ListAsync()
    {
        if (!session.Has("settings.manage")) return Array.Empty<TillLicense>();

        await using var db = factory.Create();
        var rows = await db.Settings.AsNoTracking().Where(s => s.Key.StartsWith(KeyPrefix)).ToListAsync();
        var today = Today;
        var list = new List<TillLicense>();
        foreach (var row in rows)
        {
            var license = LicenseKey.Read(row.Value, publicKey);
            if (license is not null)
                list.Add(new TillLicense(license.MachineCode, license,
                    LicenseRules.Evaluate(license, license.MachineCode, today, today, null)));
        }
        return list.OrderBy(l => l.License.Customer).ToList();
    }

    /// <summary>
    /// Adding each new row to rows keeps a second call with the same key from inserting a
    /// duplicate.
    /// </summary>
    private static void Upsert(IAppDbContext db, List<AppSetting> rows, string key, string value)
    {
        var row = rows.FirstOrDefault(r => r.Key == key);
        if (row is null)
        {
            row = new AppSetting { Key = key, Value = value };
            db.Settings.Add(row);
            rows.Add(row);
        }
        else row.Value = value;
    }

    /// <summary>
    /// The sealed trial start and last seen date kept in the local file, or
    /// nothing when the file is missing or cannot be read.
    /// </summary>
    private (DateOnly? trial, DateOnly? seen) ReadLocal()
    {
        try
        {
            var path = LocalFile;
            if (path is null || !File.Exists(path)) return (null, null);
            var lines = File.ReadAllLines(path);
            return (LicenseRules.Open(lines.ElementAtOrDefault(0)), LicenseRules.Open(lines.ElementAtOrDefault(1)));
        }
        catch (IOException) { return (null, null); }
        catch (UnauthorizedAccessException) { return (null, null); }
    }

    /// <summary>
    /// Write errors are ignored, which leaves the database copy as the only anchor.
    /// </summary>
    private void WriteLocal(DateOnly trial, DateOnly seen)
    {
        try
        {
            var path = LocalFile;
            if (path is null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, new[] { LicenseRules.Seal(trial), LicenseRules.Seal(seen) });
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // A date only ever pulls the trial earlier or the watermark later.
    private static DateOnly? Min(DateOnly? a, DateOnly? b) => a is null ? b : b is null || a < b ? a : b;
    /// <summary>
    /// Max(null, 5 May) is 5 May; Max(null, null) is null.
    /// </summary>
    private static DateOnly? Max(DateOnly? a, DateOnly? b) => a is null ? b : b is null || a > b ? a : b;
}
