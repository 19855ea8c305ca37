/*
 * Checks that a supervisor may authorise a restricted action, either by user name and password or
 * by manager card and PIN, and records every outcome in the audit trail before returning. Each
 * call opens its own database context from the factory. Lockout counters and audit entries are
 * changed on that context and written by the same SaveChangesAsync. Permission checks all go
 * through HasPermission, which lets the Administrator role through regardless of its permission
 * list. A success returns an Approver that names the method used.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Domain.Security;

namespace IxneMex.Application.Security;

public sealed class ApprovalService(IAppDbContextFactory factory, AuditService audit, IClock clock)
{
    /// <summary>
    /// Only active cards count, so a system whose cards are all revoked reports false.
    /// </summary>
    public async Task<bool> AnyCardAsync()
    {
        await using var db = factory.Create();
        return await db.ManagerCards.AnyAsync(c => c.IsActive);
    }

    public async Task<Result<Approver>> ApproveAsync(string userName, string password, string permission, string action)
    {
        var name = (userName ?? "").Trim();
        await using var db = factory.Create();

        var user = await db.Users.Include(u => u.Role).ThenInclude(r => r.Permissions)
            .FirstOrDefaultAsync(u => u.UserName == name);

        var now = clock.UtcNow;
        // A locked account is refused before its password is checked, so attempts during a lockout
        // neither verify nor raise the failure count.
        if (user?.LockedUntilUtc is { } until && until > now)
        {
            audit.Add(db, "approval.denied", "Approval", permission, $"{action} by '{name}' (locked)");
            await db.SaveChangesAsync();
            return Result<Approver>.Fail("err.login.locked");
        }

        // The hash check runs even when no user matched, using AuthService.DummyHash in place of a
        // stored hash.
        var validPassword = PasswordHasher.Verify(password ?? "", user?.PasswordHash ?? AuthService.DummyHash);
        var authenticated = user != null && user.IsActive && validPassword;

        // Failures count even for inactive users. An inactive user with the right password takes
        // neither branch, so the counter is left unchanged. On the fifth straight failure the
        // counter resets to 0 and the account locks for AuthService.LockoutDuration.
        if (user != null && !validPassword)
        {
            user.FailedLogins++;
            if (user.FailedLogins >= AuthService.MaxFailedAttempts)
            {
                user.FailedLogins = 0;
                user.LockedUntilUtc = now + AuthService.LockoutDuration;
                audit.Add(db, "login.locked", "User", user.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "approval panel", userName: user.UserName, userId: user.Id);
            }
        }
        else if (authenticated)
            user!.FailedLogins = 0;

        // An unknown user, an inactive user or a wrong password all give err.approval.invalid.
        // Only an authenticated user without the permission gets err.approval.noPermission. The
        // user! is reached only when authenticated is true.
        if (!authenticated || !HasPermission(user!, permission))
        {
            audit.Add(db, "approval.denied", "Approval", permission,
                $"{action} by '{name}'" + (authenticated ? " (no permission)" : ""));
            await db.SaveChangesAsync();
            return Result<Approver>.Fail(authenticated ? "err.approval.noPermission" : "err.approval.invalid");
        }

        audit.Add(db, "approval.granted", "Approval", permission, $"{action} [password]", user!.Id);
        await db.SaveChangesAsync();
        return Result<Approver>.Success(new Approver(user.Id, user.UserName, user.FullName, "password"));
    }

    public async Task<Result<Approver>> ApproveByCardAsync(string cardUid, string pin, string permission, string action)
    {
        var uid = ManagerCardService.Normalize(cardUid);
        await using var db = factory.Create();

        // A null from Normalize means the card number could not be used, so the attempt is denied
        // and audited without a lookup.
        if (uid is null)
            return await DenyAsync(db, permission, action, "invalid card number", "err.card.unknown");

        var hash = await ManagerCardService.HashUidAsync(db, uid);
        // Cards are matched on the hash of the normalised UID, never on the raw value.
        var card = await db.ManagerCards.FirstOrDefaultAsync(c => c.UidHash == hash && c.IsActive);
        if (card is null)
            return await DenyAsync(db, permission, action, "unknown or revoked card", "err.card.unknown");

        if (card.LockedUntilUtc is { } until && until > clock.UtcNow)
            return await DenyAsync(db, permission, action, $"card {card.Label} locked", "err.card.locked");

        // FirstAsync throws if the card's user row is missing.
        var user = await db.Users.Include(u => u.Role).ThenInclude(r => r.Permissions)
            .FirstAsync(u => u.Id == card.UserId);

        // On the fifth wrong PIN, FailedPins goes from 5 back to 0 and the card locks for a fixed
        // 5 minutes, not for the password lockout duration.
        if (!PasswordHasher.Verify(pin ?? "", card.PinHash))
        {
            card.FailedPins++;
            if (card.FailedPins >= 5)
            {
                card.FailedPins = 0;
                card.LockedUntilUtc = clock.UtcNow.AddMinutes(5);
            }
            audit.Add(db, "card.pin.failed", "User", user.Id.ToString(), $"{card.Label} · {action}", userName: user.UserName, userId: user.Id);
            await db.SaveChangesAsync();
            // A lock set just now is still in the future, so it yields err.card.locked. A stale,
            // expired lock compares as not later and yields err.card.pin.
            var key = card.LockedUntilUtc?.CompareTo(clock.UtcNow) > 0 ? "err.card.locked" : "err.card.pin";
            return Result<Approver>.Fail(key);
        }

        // A correct PIN clears the counter and any expired lock, even if the approval is then
        // denied.
        card.FailedPins = 0;
        card.LockedUntilUtc = null;

        if (!user.IsActive || !HasPermission(user, permission))
        {
            // This save keeps the counter reset before DenyAsync adds its audit entry and saves
            // again.
            await db.SaveChangesAsync();
            return await DenyAsync(db, permission, action, $"card of '{user.UserName}' (no permission)", "err.approval.noPermission");
        }

        audit.Add(db, "approval.granted", "Approval", permission, $"{action} [card {card.Label}]", user.Id);
        await db.SaveChangesAsync();
        return Result<Approver>.Success(new Approver(user.Id, user.UserName, user.FullName, "card"));
    }

    private async Task<Result<Approver>> DenyAsync(IAppDbContext db, string permission, string action, string why, string key)
    {
        audit.Add(db, "approval.denied", "Approval", permission, $"{action} — {why}");
        await db.SaveChangesAsync();
        return Result<Approver>.Fail(key);
    }

    /// <summary>
    /// Apart from the Administrator role, the required permission string must match one of the
    /// role's permissions exactly.
    /// </summary>
    internal static bool HasPermission(User user, string permission) =>
        user.Role.Code == "Administrator" || user.Role.Permissions.Any(p => p.Permission == permission);

    /// <summary>
    /// Loads the user with its role and permissions and returns it only if it is active and holds
    /// the required permission (administrators always do).
    /// </summary>
    internal static async Task<Domain.Security.User?> VerifyApproverAsync(IAppDbContext db, int userId, string permission)
    {
        var user = await db.Users.Include(u => u.Role).ThenInclude(r => r.Permissions)
            .FirstOrDefaultAsync(u => u.Id == userId);
        return user is not null && user.IsActive && HasPermission(user, permission) ? user : null;
    }
}
