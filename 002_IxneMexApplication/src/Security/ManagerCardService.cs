/*
 * Registers and revokes the manager cards that approve restricted till actions with a PIN. A
 * card's UID is stored only as a keyed hash (the key is kept in the settings table), and its PIN
 * only as a password hash. Writes need users.manage and are audited in the same save.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Domain.Platform;
using IxneMex.Domain.Security;

namespace IxneMex.Application.Security;

public sealed record CardRow(
    int Id, string Label, bool IsActive, bool IsLocked, DateTime IssuedAtUtc, string IssuedBy, DateTime? RevokedAtUtc);

public sealed class ManagerCardService(IAppDbContextFactory factory, ISessionContext session, AuditService audit, IClock clock)
{
    private const string KeySetting = "cards.uid.key";

    /// <summary>
    /// A reader's UID as upper-case hex without separators ("04:a1 b2" → "04A1B2"), or null when
    /// it isn't 4 to 10 bytes of hex.
    /// </summary>
    public static string? Normalize(string? uid)
    {
        var hex = new string((uid ?? "").Where(c => !char.IsWhiteSpace(c) && c is not (':' or '-')).ToArray()).ToUpperInvariant();
        return hex.Length is >= 8 and <= 20 && hex.Length % 2 == 0 && hex.All(char.IsAsciiHexDigit) ? hex : null;
    }

    /// <summary>The keyed hash a normalised UID is stored and looked up by; the key is made on first use.</summary>
    public static async Task<string> HashUidAsync(IAppDbContext db, string uid)
    {
        var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == KeySetting);
        if (row is null)
        {
            row = new AppSetting { Key = KeySetting, Value = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) };
            db.Settings.Add(row);
            await db.SaveChangesAsync();
        }
        return Convert.ToHexString(HMACSHA256.HashData(Convert.FromBase64String(row.Value), Encoding.UTF8.GetBytes(uid)));
    }

    public async Task<IReadOnlyList<CardRow>> ListAsync(int userId)
    {
        if (!session.Has("users.manage")) return [];
        await using var db = factory.Create();
        var now = clock.UtcNow;
        return await db.ManagerCards.AsNoTracking().Where(c => c.UserId == userId).OrderByDescending(c => c.Id)
            .Select(c => new CardRow(c.Id, c.Label, c.IsActive, c.LockedUntilUtc != null && c.LockedUntilUtc > now,
                c.IssuedAtUtc, c.IssuedBy, c.RevokedAtUtc))
            .ToListAsync();
    }

    public async Task<Result<int>> RegisterAsync(int userId, string uid, string pin, string confirm, string? label)
    {
        if (!session.Has("users.manage")) return Result<int>.Fail("err.permission");
        if (Normalize(uid) is not { } normalized) return Result<int>.Fail("err.card.uid");
        if (pin != confirm) return Result<int>.Fail("err.pin.mismatch");
        if (pin is not { Length: >= 4 and <= 8 } || !pin.All(char.IsAsciiDigit)) return Result<int>.Fail("err.pin.weak");
        var text = (label ?? "").Trim();
        if (text.Length > 60) return Result<int>.Fail("err.card.label");

        await using var db = factory.Create();
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId);
        if (user is null) return Result<int>.Fail("err.user.notFound");
        var hash = await HashUidAsync(db, normalized);
        if (await db.ManagerCards.AnyAsync(c => c.UidHash == hash && c.IsActive)) return Result<int>.Fail("err.card.exists");

        var card = new ManagerCard
        {
            UserId = userId, UidHash = hash, PinHash = PasswordHasher.Hash(pin), Label = text,
            IssuedAtUtc = clock.UtcNow, IssuedBy = session.User?.UserName ?? ""
        };
        db.ManagerCards.Add(card);
        audit.Add(db, "card.registered", "User", userId.ToString(), $"{user.UserName} · {text}");
        await db.SaveChangesAsync();
        return Result<int>.Success(card.Id);
    }

    public async Task<Result> RevokeAsync(int cardId)
    {
        if (!session.Has("users.manage")) return Result.Fail("err.permission");
        await using var db = factory.Create();
        var card = await db.ManagerCards.FirstOrDefaultAsync(c => c.Id == cardId);
        if (card is null) return Result.Fail("err.notFound");
        if (!card.IsActive) return Result.Success;
        card.IsActive = false;
        card.RevokedAtUtc = clock.UtcNow;
        audit.Add(db, "card.revoked", "User", card.UserId.ToString(), card.Label);
        await db.SaveChangesAsync();
        return Result.Success;
    }
}
