/*
 * Issues gap-free running numbers per key, kept as text in AppSettings, where the stored value is
 * always the next number to hand out.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Domain.Platform;

namespace IxneMex.Application.Common;

public static class Counters
{
    /// <summary>
    /// Returns the next number for a sequence stored in AppSettings.
    /// Represented atomically: a single UPDATE … OUTPUT, no lost numbers under concurrency.
    /// </summary>
    public static async Task<long> NextAsync(IAppDbContext db, string key)
    {
        // OUTPUT deleted returns the value from before the increment, so a row holding "5" becomes
        // "6" and this call gets 5.
        var rows = await db.Database.SqlQueryRaw<string>(
            "UPDATE AppSettings SET [Value] = CAST(CAST([Value] AS bigint) + 1 AS nvarchar(2000)) " +
            "OUTPUT deleted.[Value] AS [Value] WHERE [Key] = {0}", key).ToListAsync();

        var previous = rows.SingleOrDefault();
        if (previous is not null) return long.Parse(previous);

        // No row exists for the key yet, so this call issues 1 and stores "2" for the next call.
        db.Settings.Add(new AppSetting { Key = key, Value = "2" });
        await db.SaveChangesAsync();
        return 1;
    }
}
