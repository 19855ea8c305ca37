/*
 * Seeds reference data: four system roles with default permissions, measurement units, a zero tax
 * rate and expense categories, all saved by one SaveChangesAsync at the end. Roles and units are
 * added for each missing code, so repeated runs add nothing twice. Tax rates and expense
 * categories are seeded only into an empty table. Existing system roles are also given permissions
 * added after they were created, tracked by a version number stored as a setting.
 */
using IxneMex.Application.Abstractions;
using IxneMex.Domain.Platform;
using IxneMex.Domain.Security;
using Microsoft.EntityFrameworkCore;

namespace IxneMex.Application.Platform;

public static class RoleSeeder
{
    private static readonly (string Code, string Ar, string En)[] Roles =
    {
        ("Cashier", "كاشير", "Cashier"),
        ("Supervisor", "مشرف", "Supervisor"),
        ("Manager", "مدير", "Manager"),
        ("Administrator", "مسؤول النظام", "Administrator")
    };

    private static readonly (string Code, string Ar, string En, bool Decimal)[] Units =
    {
        ("PCS", "حبة", "Piece", false), ("BOX", "علبة", "Box", false), ("CTN", "كرتون", "Carton", false),
        ("KG", "كيلوجرام", "Kilogram", true), ("G", "جرام", "Gram", true), ("L", "لتر", "Liter", true), ("M", "متر", "Meter", true)
    };

    private static readonly (string Ar, string En)[] ExpenseCategories =
    {
        ("إيجار", "Rent"), ("رواتب وأجور", "Salaries and wages"), ("كهرباء وماء", "Electricity and water"),
        ("صيانة", "Maintenance"), ("نقل وتوصيل", "Transport and delivery"), ("نظافة", "Cleaning"),
        ("اتصالات وإنترنت", "Phone and internet"), ("رسوم حكومية", "Government fees"), ("أخرى", "Other")
    };

    public static async Task EnsureAsync(IAppDbContext db)
    {
        // This is checked before any role is added, so a database with no roles counts as fresh
        // and skips the catch-up below.
        var freshRoles = !await db.Roles.AnyAsync();
        var existing = await db.Roles.Include(r => r.Permissions).ToListAsync();
        foreach (var (code, ar, en) in Roles)
        {
            // Roles are matched by code only, so an existing role that users have edited is left
            // as it is.
            if (existing.Any(r => r.Code == code)) continue;
            db.Roles.Add(new Role
            {
                Code = code, NameAr = ar, NameEn = en, IsSystem = true,
                Permissions = Permissions.DefaultsFor(code).Select(p => new RolePermission { Permission = p }).ToList()
            });
        }

        // Roles are user-editable system rows, so permission additions need an
        // explicit catch-up migration: a fresh database gets the full defaults
        // (version 2 is recorded), an upgraded one receives only the newly
        // added permissions for roles that already exist, then the version.
        const string versionKey = "roles.permission.version";
        var versionRow = await db.Settings.FirstOrDefaultAsync(s => s.Key == versionKey);
        // Example: with no version row and roles already present, the version is 1, so entries in
        // Permissions.Added numbered above 1 are applied. An unparsable stored value falls back
        // the same way.
        var version = versionRow is not null && int.TryParse(versionRow.Value, out var v) ? v : freshRoles ? 2 : 1;
        // Roles added earlier in this call are not in existing, so they get only their full
        // defaults. A permission is added only if the role's defaults include it and the role
        // lacks it.
        if (version < 2)
            foreach (var role in existing.Where(r => r.IsSystem))
                foreach (var (_, permission) in Permissions.Added.Where(a => a.Version > version))
                    if (Permissions.DefaultsFor(role.Code).Contains(permission)
                        && role.Permissions.All(p => p.Permission != permission))
                        role.Permissions.Add(new RolePermission { Permission = permission });
        // The version is written as 2 on every run, even when the catch-up added nothing.
        if (versionRow is null) db.Settings.Add(new AppSetting { Key = versionKey, Value = "2" });
        else versionRow.Value = "2";

        var unitCodes = await db.Units.Select(u => u.Code).ToListAsync();
        foreach (var u in Units)
            if (!unitCodes.Contains(u.Code))
                db.Units.Add(new IxneMex.Domain.Catalog.Unit { Code = u.Code, NameAr = u.Ar, NameEn = u.En, AllowsDecimal = u.Decimal, IsSystem = true });

        // Seeds a zero "No tax" rate when none exists.
        if (!await db.TaxRates.AnyAsync())
            db.TaxRates.Add(new IxneMex.Domain.Catalog.TaxRate { NameAr = "بدون ضريبة", NameEn = "No tax", Percent = 0m });

        // The whole list is seeded only into an empty table, so a deleted category is not
        // restored.
        if (!await db.ExpenseCategories.AnyAsync())
            foreach (var (ar, en) in ExpenseCategories)
                db.ExpenseCategories.Add(new IxneMex.Domain.Expenses.ExpenseCategory { NameAr = ar, NameEn = en, IsSystem = true });

        await db.SaveChangesAsync();
    }
}
