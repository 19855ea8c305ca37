/*
 * Reads and saves the store profile as rows of the key-value settings table: names in two
 * languages, phone, address, currency, default language and a shareholder switch. Reading fills
 * each missing key from StoreSettings.Defaults. Saving checks the permission, then runs Validate
 * and WriteAsync, then audits only the keys whose value changed, all in one SaveChangesAsync.
 * Validate and WriteAsync are static and get everything they need as arguments, so they can run
 * against any context.
 */
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Domain.Common;
using IxneMex.Domain.Platform;
using IxneMex.Domain.Security;
using IxneMex.Application.Security;
using Microsoft.EntityFrameworkCore;

namespace IxneMex.Application.Platform;

public sealed record StoreSettings(
    string NameAr, string NameEn, string Phone, string Address, string Currency,
    string DefaultLanguage, bool ShareholderField)
{
    /// <summary>
    /// Both default names are empty, and Validate rejects that, so the defaults cannot be saved
    /// unchanged until one name is filled in.
    /// </summary>
    public static StoreSettings Defaults => new("", "", "", "", Currencies.KWD.Code, "ar", true);
}

// Reads and writes the key-value AppSettings table. Writes require
// `settings.manage`.
public sealed class SettingsService
{
    private readonly IAppDbContextFactory _factory;
    private readonly ISessionContext _session;
    private readonly AuditService _audit;

    public SettingsService(IAppDbContextFactory factory, ISessionContext session, AuditService audit)
    { _factory = factory; _session = session; _audit = audit; }

    public async Task<StoreSettings> GetStoreAsync()
    {
        await using var db = _factory.Create();
        var map = await db.Settings.AsNoTracking().ToDictionaryAsync(s => s.Key, s => s.Value);
        var d = StoreSettings.Defaults;
        string Read(string key, string fallback) => map.TryGetValue(key, out var v) ? v : fallback;
        // Any stored language other than exactly "en" reads as "ar". Any shareholder value other
        // than "true" reads as false.
        return new StoreSettings(
            Read("store.name.ar", d.NameAr),
            Read("store.name.en", d.NameEn),
            Read("store.phone", d.Phone),
            Read("store.address", d.Address),
            Currencies.Get(Read("store.currency", d.Currency)).Code,
            Read("ui.language", d.DefaultLanguage) == "en" ? "en" : "ar",
            Read("pos.shareholder.enabled", "true") == "true");
    }

    public async Task<Result> SaveStoreAsync(StoreSettings s)
    {
        if (!_session.Has("settings.manage")) return Result.Fail("err.permission");
        var check = Validate(s);
        if (!check.Ok) return check;
        await using var db = _factory.Create();
        var changed = await WriteAsync(db, s);
        // When nothing changed, no audit entry is added and the save that follows has no changes
        // to write.
        if (changed.Count > 0)
            _audit.Add(db, "settings.changed", "Settings", null, string.Join(", ", changed));
        await db.SaveChangesAsync();
        return Result.Success;
    }

    internal static Result Validate(StoreSettings s)
    {
        // Either name is enough; only both blank fails.
        if (string.IsNullOrWhiteSpace(s.NameAr) && string.IsNullOrWhiteSpace(s.NameEn))
            return Result.Fail("err.store.name");
        if (Currencies.All.All(c => c.Code != s.Currency)) return Result.Fail("err.store.currency");
        return Result.Success;
    }

    // Upserts the store settings keys in the given (transactional) context and
    // returns the keys whose value actually changed, for the caller's audit.
    internal static async Task<List<string>> WriteAsync(IAppDbContext db, StoreSettings s)
    {
        // Names, phone and address are trimmed before the comparison, so "Shop " and "Shop" count
        // as unchanged. The currency is stored as given, because Validate has already matched it
        // against Currencies.All.
        var values = new Dictionary<string, string>
        {
            ["store.name.ar"] = s.NameAr.Trim(),
            ["store.name.en"] = s.NameEn.Trim(),
            ["store.phone"] = s.Phone.Trim(),
            ["store.address"] = s.Address.Trim(),
            ["store.currency"] = s.Currency,
            ["ui.language"] = s.DefaultLanguage == "en" ? "en" : "ar",
            ["pos.shareholder.enabled"] = s.ShareholderField ? "true" : "false"
        };
        var keys = values.Keys.ToList();
        var existing = await db.Settings.Where(x => keys.Contains(x.Key)).ToDictionaryAsync(x => x.Key);
        var changed = new List<string>();
        foreach (var (key, value) in values)
        {
            if (existing.TryGetValue(key, out var row))
            {
                // Example: if only the phone differs from the stored rows, the result is just
                // "store.phone". A first save on an empty table returns all seven keys.
                if (row.Value == value) continue;
                row.Value = value;
            }
            else db.Settings.Add(new AppSetting { Key = key, Value = value });
            changed.Add(key);
        }
        return changed;
    }
}
