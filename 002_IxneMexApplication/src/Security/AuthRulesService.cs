/*
 * Loads and stores the five manager-override flags as settings rows keyed by "auth.rule." plus a
 * short name, treating a missing or unreadable row as on. Saving checks the session permission,
 * inserts or updates all five rows and adds an audit entry before a single save.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Domain.Platform;

namespace IxneMex.Application.Security;

public sealed class AuthRulesService(IAppDbContextFactory factory, ISessionContext session, AuditService audit)
{
    static readonly string[] Names = ["returns", "voids", "price", "discount", "drawer"];

    /// <summary>Reads rules at call-time (cheap; per critical action).</summary>
    public async Task<AuthRules> GetAsync()
    {
        await using var db = factory.Create();
        var keys = Names.Select(n => "auth.rule." + n).ToList();
        var map = await db.Settings.AsNoTracking().Where(s => keys.Contains(s.Key))
            .ToDictionaryAsync(s => s.Key, s => s.Value);
        // Only the exact text "false" turns a rule off: a missing row, "False" or "0" all give
        // true.
        bool Get(string n) => !map.TryGetValue("auth.rule." + n, out var v) || v != "false";
        return new AuthRules(Get("returns"), Get("voids"), Get("price"), Get("discount"), Get("drawer"));
    }

    public async Task<Result> SaveAsync(AuthRules r)
    {
        // Returns before any context is opened, so nothing is written or audited.
        if (!session.Has("settings.manage")) return Result.Fail("err.permission");
        var values = new Dictionary<string, bool>
        {
            ["returns"] = r.Returns, ["voids"] = r.Voids, ["price"] = r.PriceChanges,
            ["discount"] = r.LargeDiscounts, ["drawer"] = r.DrawerOpen,
        };
        await using var db = factory.Create();
        var keys = values.Keys.Select(k => "auth.rule." + k).ToList();
        // These rows are loaded with tracking, unlike in GetAsync, so setting Value on an existing
        // row is picked up by SaveChangesAsync.
        var existing = await db.Settings.Where(s => keys.Contains(s.Key)).ToDictionaryAsync(s => s.Key, s => s);
        foreach (var (k, v) in values)
        {
            var key = "auth.rule." + k;
            if (existing.TryGetValue(key, out var s)) s.Value = v ? "true" : "false";
            else db.Settings.Add(new AppSetting { Key = key, Value = v ? "true" : "false" });
        }
        // The detail text uses bool.ToString, so it reads like "returns=True, voids=False, ..."
        // rather than the lowercase values that are stored.
        audit.Add(db, "settings.auth.changed", "Settings", null,
            string.Join(", ", values.Select(kv => $"{kv.Key}={kv.Value}")));
        await db.SaveChangesAsync();
        return Result.Success;
    }
}
