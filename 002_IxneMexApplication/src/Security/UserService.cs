/*
 * Administers user accounts and roles: each public method opens its own short-lived database
 * context from the factory and disposes it before returning. Write operations first check the
 * "users.manage" permission on the session, then validate input without touching the database,
 * then check the database for duplicates and role existence. Changes are saved together with an
 * audit entry. Failures come back as error-key results rather than exceptions, so callers branch
 * on Ok and ErrorKey.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Domain.Security;
using System.Text.RegularExpressions;

namespace IxneMex.Application.Security;

/// <summary>Users/roles admin module.</summary>
public sealed partial class UserService(IAppDbContextFactory factory, ISessionContext session,
    AuditService audit, IClock clock)
{
    /// <summary>
    /// Usernames must be 3 to 32 characters of ASCII letters, digits, dot, underscore or hyphen, so
    /// "j.doe" passes while "ab" or "j doe" fails.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._-]{3,32}$")]
    private static partial Regex UserNamePattern();

    public async Task<IReadOnlyList<RoleRow>> RolesAsync()
    {
        await using var db = factory.Create();
        return await db.Roles.AsNoTracking().OrderBy(r => r.Id)
            .Select(r => new RoleRow(r.Id, r.Code, r.NameAr, r.NameEn)).ToListAsync();
    }

    public async Task<IReadOnlyList<UserRow>> ListAsync()
    {
        // Either permission is enough to see the list; without both the caller gets an empty list
        // rather than a failure.
        if (!session.Has("users.manage") && !session.Has("expenses.manage"))
            return [];
        await using var db = factory.Create();
        // Read once so every row's lock flag is judged against the same instant; a user counts as
        // locked only while LockedUntilUtc lies in the future.
        var now = clock.UtcNow;
        return await db.Users.AsNoTracking().OrderBy(u => u.FullName).Select(u => new UserRow(
            u.Id, u.UserName, u.FullName, u.RoleId, u.Role.Code, u.Role.NameAr, u.Role.NameEn,
            u.IsActive, u.LastLoginUtc, u.LockedUntilUtc != null && u.LockedUntilUtc > now,
            u.PreferredLanguage)).ToListAsync();
    }

    public async Task<Result<int>> CreateAsync(UserInput input, string password, string confirm)
    {
        if (!session.Has("users.manage"))
            return Result<int>.Fail("err.permission");
        // All checks that need no database run before a context is opened.
        var check = Validate(input);
        if (!check.Ok) return Result<int>.Fail(check.ErrorKey!);
        if (password != confirm)
            return Result<int>.Fail("err.password.mismatch");
        if (!PasswordHasher.IsStrongEnough(password))
            return Result<int>.Fail("err.password.weak");

        await using var db = factory.Create();
        // The trimmed name is used for both the duplicate check and storage, so " bob " collides
        // with an existing "bob".
        var name = input.UserName.Trim();
        if (await db.Users.AnyAsync(u => u.UserName == name))
            return Result<int>.Fail("err.user.exists");
        if (!await db.Roles.AnyAsync(r => r.Id == input.RoleId))
            return Result<int>.Fail("err.user.role");

        var user = new User
        {
            UserName = name,
            FullName = input.FullName.Trim(),
            RoleId = input.RoleId,
            IsActive = input.IsActive,
            PreferredLanguage = NormalizeLanguage(input.PreferredLanguage),
            PasswordHash = PasswordHasher.Hash(password),
            CreatedAtUtc = clock.UtcNow
        };
        db.Users.Add(user);
        // The first save lets the audit entry record user.Id, which the second save then writes.
        await db.SaveChangesAsync();
        audit.Add(db, "user.created", "User", user.Id.ToString(),
            $"{user.UserName} role={input.RoleId}");
        await db.SaveChangesAsync();
        return Result<int>.Success(user.Id);
    }

    /// <summary>Removing the last active administrator and disabling oneself are refused.</summary>
    public async Task<Result> UpdateAsync(int id, UserInput input)
    {
        if (!session.Has("users.manage"))
            return Result.Fail("err.permission");
        var check = Validate(input);
        if (!check.Ok) return check;

        await using var db = factory.Create();
        // The role is loaded because the administrator guard and the change list read the current
        // role code.
        var user = await db.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.Id == id);
        if (user is null)
            return Result.Fail("err.user.notFound");
        var name = input.UserName.Trim();
        // Excluding this user lets an update keep its own name without counting as a duplicate.
        if (await db.Users.AnyAsync(u => u.UserName == name && u.Id != id))
            return Result.Fail("err.user.exists");
        var newRole = await db.Roles.FirstOrDefaultAsync(r => r.Id == input.RoleId);
        if (newRole is null)
            return Result.Fail("err.user.role");

        // Never leave the company without an active administrator.
        var wasAdmin = user.Role.Code == "Administrator" && user.IsActive;
        // Example: an active Administrator moved to another role, or kept as Administrator but
        // deactivated, is no longer willBeAdmin. It is refused only if no other active
        // Administrator exists. A user who was already inactive never triggers the check.
        var willBeAdmin = newRole.Code == "Administrator" && input.IsActive;
        if (wasAdmin && !willBeAdmin && await db.Users.CountAsync(u =>
                u.Id != id && u.IsActive && u.Role.Code == "Administrator") == 0)
            return Result.Fail("err.user.lastAdmin");
        // Users cannot deactivate their own account; with no session user the comparison never
        // matches.
        if (id == session.User?.Id && !input.IsActive)
            return Result.Fail("err.user.self");

        // Built before assignment because it compares old values with new ones; a language change
        // is saved but never listed.
        var diff = new List<string>();
        if (user.UserName != name) diff.Add($"username {user.UserName}->{name}");
        if (user.FullName != input.FullName.Trim()) diff.Add("name");
        if (user.RoleId != input.RoleId) diff.Add($"role {user.Role.Code}->{newRole.Code}");
        if (user.IsActive != input.IsActive) diff.Add(input.IsActive ? "enabled" : "disabled");

        user.UserName = name;
        user.FullName = input.FullName.Trim();
        user.RoleId = input.RoleId;
        user.IsActive = input.IsActive;
        user.PreferredLanguage = NormalizeLanguage(input.PreferredLanguage);

        // With no tracked change, no audit entry is written, though the language is still saved.
        if (diff.Count > 0)
            audit.Add(db, "user.updated", "User", id.ToString(), string.Join("; ", diff));
        await db.SaveChangesAsync();
        return Result.Success;
    }

    /// <summary>Admin sets a new password and clears any lockout.</summary>
    public async Task<Result> ResetPasswordAsync(int id, string password, string confirm)
    {
        if (!session.Has("users.manage"))
            return Result.Fail("err.permission");
        if (password != confirm)
            return Result.Fail("err.password.mismatch");
        if (!PasswordHasher.IsStrongEnough(password))
            return Result.Fail("err.password.weak");

        await using var db = factory.Create();
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id);
        if (user is null)
            return Result.Fail("err.user.notFound");
        user.PasswordHash = PasswordHasher.Hash(password);
        // Clearing the failure counter and lock lets the user sign in straight away with the new
        // password.
        user.FailedLogins = 0;
        user.LockedUntilUtc = null;
        // The audit detail records only the username, never the password.
        audit.Add(db, "user.password.reset", "User", id.ToString(), user.UserName);
        await db.SaveChangesAsync();
        return Result.Success;
    }

    internal static Result Validate(UserInput input)
    {
        if (!UserNamePattern().IsMatch(input.UserName.Trim()))
            return Result.Fail("err.user.username");
        // Full name must be non-blank and at most 100 characters after trimming.
        if (string.IsNullOrWhiteSpace(input.FullName) || input.FullName.Trim().Length > 100)
            return Result.Fail("err.user.fullname");
        return Result.Success;
    }

    /// <summary>
    /// Only exactly "ar" or "en" is kept; anything else, including "AR" or an empty string, is
    /// stored as null.
    /// </summary>
    private static string? NormalizeLanguage(string? lang)
        => lang is "ar" or "en" ? lang : null;
}
