/*
 * Lists, saves and deletes roles and their permission sets. Reads pair each role with a count of
 * the users holding it. Writes first require the signed-in session to hold users.manage. Each call
 * opens its own database context from the factory, queues an audit entry in that same context and
 * calls SaveChangesAsync once, so the role change and its audit record are saved together.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Domain.Security;

namespace IxneMex.Application.Security;

/// <summary>
/// A null Id makes SaveAsync create a new role; otherwise it edits the role with that Id.
/// </summary>
public sealed record RoleInput(
    int? Id,
    string NameAr,
    string? NameEn,
    IReadOnlyCollection<string> Permissions);

/// <summary>A role with its user count and permission keys, as the roles screen lists it.</summary>
public sealed record RoleDetail(
    int Id, string Code, string NameAr, string NameEn, bool IsSystem, int Users, IReadOnlyList<string> Permissions)
{
    /// <summary>The Administrator role always holds every permission; RoleService refuses to change it.</summary>
    public bool IsLocked => Code == "Administrator";
}

public sealed class RoleService
{
    /// <summary>Permission keys grouped for the roles screen.</summary>
    public static readonly IReadOnlyList<(string Group, IReadOnlyList<string> Keys)> Groups =
    [
        ("sales", ["pos.sell", "pos.hold", "pos.discount.large", "pos.price.change",
            "sale.void", "return.approve", "drawer.open", "shift.manage"]),
        ("stock", ["products.manage", "stock.view", "stock.adjust"]),
        ("office", ["purchases.manage", "expenses.manage", "reports.view", "audit.view"]),
        ("admin", ["users.manage", "settings.manage", "backup.manage"])
    ];

    private readonly IAppDbContextFactory _factory;
    private readonly ISessionContext _session;
    private readonly AuditService _audit;

    public RoleService(IAppDbContextFactory factory, ISessionContext session, AuditService audit)
    {
        _factory = factory;
        _session = session;
        _audit = audit;
    }

    public async Task<IReadOnlyList<RoleDetail>> ListAsync()
    {
        await using var db = _factory.Create();
        var roles = await db.Roles.AsNoTracking().Include(r => r.Permissions)
            .OrderBy(r => r.Id).ToListAsync();
        // Roles that no user holds are missing from this dictionary, so GetValueOrDefault reports
        // 0 users for them.
        var users = await db.Users.AsNoTracking().GroupBy(u => u.RoleId)
            .Select(g => new { Key = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);
        return roles.Select(r => new RoleDetail(r.Id, r.Code, r.NameAr, r.NameEn, r.IsSystem,
            users.GetValueOrDefault(r.Id), r.Permissions.Select(p => p.Permission).ToList())).ToList();
    }

    /// <summary>The Administrator role keeps every permission, and a user cannot remove user management from their own role.</summary>
    public async Task<Result<int>> SaveAsync(RoleInput input)
    {
        if (!_session.Has("users.manage")) return Result<int>.Fail("err.permission");

        var ar = (input.NameAr ?? "").Trim();
        var en = (input.NameEn ?? "").Trim();
        // After trimming, the Arabic name must be 1 to 60 characters; the English name may be
        // empty but no longer than 60.
        if (ar.Length is 0 or > 60 || en.Length > 60) return Result<int>.Fail("err.role.name");

        // A null list counts as no permissions, and Distinct stops repeated keys from inflating
        // the count checked for Administrator.
        var wanted = (input.Permissions ?? Array.Empty<string>()).Distinct().ToList();
        if (wanted.Any(p => !Domain.Security.Permissions.All.Contains(p)))
            return Result<int>.Fail("err.role.permission");

        await using var db = _factory.Create();
        // On create, Id is null, so every existing role is compared; on edit, the role itself is
        // skipped. An empty English name never clashes.
        if (await db.Roles.AnyAsync(r => r.Id != input.Id
                && (r.NameAr == ar || (en.Length > 0 && r.NameEn == en))))
            return Result<int>.Fail("err.role.exists");

        var before = new List<string>();
        Role role;
        if (input is { Id: int id })
        {
            role = await db.Roles.Include(r => r.Permissions).FirstOrDefaultAsync(r => r.Id == id)
                   ?? throw new InvalidOperationException("role not found");
            before = role.Permissions.Select(p => p.Permission).ToList();
            if (role.Code == "Administrator")
            {
                // The keys are already distinct and all in the catalogue, so only a request for
                // every permission passes.
                if (wanted.Count != Domain.Security.Permissions.All.Count)
                    return Result<int>.Fail("err.role.adminLocked");
            }
            else if (_session.User?.RoleCode == role.Code
                     && before.Contains("users.manage") && !wanted.Contains("users.manage"))
            {
                return Result<int>.Fail("err.role.selfLock");
            }
        }
        else
        {
            // A new role's code is Custom followed by the counter value, for example Custom7.
            var number = await Counters.NextAsync(db, "role.next");
            role = new Role { Code = $"Custom{number}", IsSystem = false };
            db.Roles.Add(role);
        }

        role.NameAr = ar;
        // With no English name, the Arabic name is stored in both.
        role.NameEn = en.Length == 0 ? ar : en;

        if (role.Code != "Administrator")
        {
            // Keeps the rows that stay and adds rows only for keys not yet present.
            role.Permissions.RemoveAll(p => !wanted.Contains(p.Permission));
            foreach (var key in wanted.Where(p => role.Permissions.All(x => x.Permission != p)))
                role.Permissions.Add(new RolePermission { Permission = key });
        }

        // Example: before [a,b] and wanted [b,c] give the audit text +[c] -[a]; a new role lists
        // every key as added.
        var added = wanted.Except(before).ToList();
        var removed = before.Except(wanted).ToList();
        _audit.Add(db, "role.saved", "Role", role.Code,
            (input is {Id: null} ? "new " : "") + $"+[{string.Join(",", added)}] -[{string.Join(",", removed)}]");
        await db.SaveChangesAsync();
        // The new role's Id is read after SaveChangesAsync has stored the role.
        return Result<int>.Success(role.Id);
    }

    public async Task<Result> DeleteAsync(int id)
    {
        if (!_session.Has("users.manage")) return Result.Fail("err.permission");

        await using var db = _factory.Create();
        var role = await db.Roles.Include(r => r.Permissions).FirstOrDefaultAsync(r => r.Id == id);
        if (role is null) return Result.Fail("err.notFound");
        // System roles, and any role still assigned to a user, cannot be deleted.
        if (role.IsSystem) return Result.Fail("err.role.system");
        if (await db.Users.AnyAsync(u => u.RoleId == id)) return Result.Fail("err.role.inUse");

        db.RolePermissions.RemoveRange(role.Permissions);
        db.Roles.Remove(role);
        _audit.Add(db, "role.deleted", "Role", role.Code, role.NameAr);
        await db.SaveChangesAsync();
        return Result.Success;
    }
}
