/*
 * Loads and stores the checkout options as three rows of the key-value settings table, turning
 * stored text back into typed values. Reading never fails: a missing or unparsable value yields
 * the default prefixes, Price mode or a zero discount. Saving first checks the permission, the
 * discount range and the prefix format. It then upserts all three keys and adds one audit entry,
 * which is written by the same SaveChangesAsync.
 */
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Domain.Platform;
using IxneMex.Domain.Security;
using IxneMex.Application.Security;
using Microsoft.EntityFrameworkCore;

namespace IxneMex.Application.Platform;

public sealed class PosSettingsService
{
    private readonly IAppDbContextFactory _factory;
    private readonly ISessionContext _session;
    private readonly AuditService _audit;
    public PosSettingsService(IAppDbContextFactory factory, ISessionContext session, AuditService audit)
    { _factory = factory; _session = session; _audit = audit; }

    public async Task<PosSettings> GetAsync()
    {
        await using var db = _factory.Create();
        var map = await db.Settings.AsNoTracking().ToDictionaryAsync(s => s.Key, s => s.Value);
        // The mode is matched ignoring case, and the discount is read with the invariant culture
        // that SaveAsync writes it in, so "12.5" reads the same under any machine culture.
        return new PosSettings(
            ScalePrefixes: ParsePrefixes(map.GetValueOrDefault("pos.scale.prefixes")) ?? PosSettings.Defaults.ScalePrefixes,
            ScaleMode: Enum.TryParse(map.GetValueOrDefault("pos.scale.mode") ?? "Price", true, out ScaleMode m) ? m : ScaleMode.Price,
            MaxDiscountPercent: decimal.TryParse(map.GetValueOrDefault("pos.discount.maxPercent") ?? "0", System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m);
    }

    // Parses comma/space/semicolon separated 2-digit prefixes; null when invalid.
    public static IReadOnlyList<string>? ParsePrefixes(string? text)
    {
        // Example: "21, 22;21" gives 21 and 22. Any part such as "29" or "210" makes the whole
        // result null, and so does empty or null text.
        var parts = (text ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(x => x.Length != 2 || x[0] != '2' || x[1] is < '0' or > '8'))
            return null;
        return parts.Distinct().ToList();
    }

    public async Task<Result> SaveAsync(PosSettings s)
    {
        if (!_session.Has("settings.manage")) return Result.Fail("err.permission");
        if (s.MaxDiscountPercent < 0 || s.MaxDiscountPercent > 100) return Result.Fail("err.pos.maxDiscount");
        // The prefixes are rejoined and reparsed so that saving and loading follow the same rule.
        // Duplicates pass this check and are stored as given.
        if (ParsePrefixes(string.Join(",", s.ScalePrefixes)) is null) return Result.Fail("err.pos.prefixes");

        await using var db = _factory.Create();
        var values = new Dictionary<string, string>
        {
            ["pos.discount.maxPercent"] = s.MaxDiscountPercent.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["pos.scale.prefixes"] = string.Join(",", s.ScalePrefixes),
            ["pos.scale.mode"] = s.ScaleMode.ToString()
        };
        var keys = values.Keys.ToList();
        var existing = await db.Settings.Where(x => keys.Contains(x.Key)).ToDictionaryAsync(x => x.Key);
        foreach (var (k, v) in values)
        {
            // All three keys are rewritten and audited even when a value is unchanged.
            if (existing.TryGetValue(k, out var row)) row.Value = v;
            else db.Settings.Add(new AppSetting { Key = k, Value = v });
        }
        _audit.Add(db, "settings.pos.changed", "Settings", null, string.Join("; ", values.Select(kv => kv.Key + "=" + kv.Value)));
        await db.SaveChangesAsync();
        return Result.Success;
    }
}
