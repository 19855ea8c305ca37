/*
 * First-run setup: while the database holds no user, the store profile and the first
 * administrator are created together, in one transaction, with the same checks as the settings
 * and users screens.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Security;
using IxneMex.Domain.Security;

namespace IxneMex.Application.Platform;

public sealed record SetupRequest(StoreSettings Store, string AdminFullName, string AdminUserName, string Password, string Confirm);

public sealed class SetupService(IAppDbContextFactory factory, AuditService audit, IClock clock)
{
    /// <summary>Setup is needed until the first user exists.</summary>
    public async Task<bool> IsRequiredAsync()
    {
        await using var db = factory.Create();
        return !await db.Users.AnyAsync();
    }

    public async Task<Result> CompleteAsync(SetupRequest r)
    {
        var storeCheck = SettingsService.Validate(r.Store);
        if (!storeCheck.Ok) return storeCheck;
        var userCheck = UserService.Validate(new UserInput(r.AdminUserName, r.AdminFullName, 0, true, r.Store.DefaultLanguage));
        if (!userCheck.Ok) return userCheck;
        if (r.Password != r.Confirm) return Result.Fail("err.password.mismatch");
        if (!PasswordHasher.IsStrongEnough(r.Password)) return Result.Fail("err.password.weak");

        await using var db = factory.Create();
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        if (await db.Users.AnyAsync()) return Result.Fail("err.setup.done");
        var role = await db.Roles.FirstAsync(x => x.Code == "Administrator");
        var admin = new User
        {
            UserName = r.AdminUserName.Trim(), FullName = r.AdminFullName.Trim(), RoleId = role.Id, IsActive = true,
            PasswordHash = PasswordHasher.Hash(r.Password), PreferredLanguage = r.Store.DefaultLanguage, CreatedAtUtc = clock.UtcNow
        };
        db.Users.Add(admin);
        await SettingsService.WriteAsync(db, r.Store);
        await db.SaveChangesAsync();
        audit.Add(db, "setup.completed", "User", admin.Id.ToString(), admin.UserName, userName: admin.UserName, userId: admin.Id);
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return Result.Success;
    }
}
