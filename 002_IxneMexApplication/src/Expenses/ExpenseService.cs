/*
 * Keeps expense categories and dated money-out expenses, and every public call returns empty, null
 * or a failure unless the session has expenses.manage. Each call opens its own context from the
 * factory and disposes it, so no state is shared between calls. Creating an expense validates the
 * input, then writes the numbered expense, its attachment row and an audit entry inside one
 * transaction. It then reads the new row back through ListAsync, so the caller gets the same shape
 * the grid shows.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Expenses;
using IxneMex.Domain.Security;

namespace IxneMex.Application.Expenses;

/// <summary>Expense categories and expenses. One feature behind <c>expenses.manage</c>. An expense is a single money-out entry: a date, a category, an amount, a method, a reference and an optional payee/employee/notes/attachment. There is no header/lines and no approval workflow; the only change an expense has is being cancelled, which keeps the row searchable and the numbering uninterrupted. The list joins the <see cref="ExpenseCategory"/> name so it reads the same under either language.</summary>
public sealed class ExpenseService(IAppDbContextFactory factory, ISessionContext session, AuditService audit, IClock clock)
{
    /// <summary>Which attachment types an expense will carry — PDF and the image types a receipt may be (jpg/jpeg/png).</summary>
    public static readonly IReadOnlyList<string> AttachmentTypes = [".pdf", ".jpg", ".jpeg", ".png"];

    /// <summary>5 MB — the size cap on an expense attachment.</summary>
    public const int MaxAttachmentBytes = 5 * 1024 * 1024;

    public async Task<IReadOnlyList<ExpenseCategoryRow>> CategoriesAsync(bool activeOnly = false)
    {
        // Without the permission this returns an empty list, the same result as having no
        // categories at all.
        if (!session.Has("expenses.manage")) return [];
        await using var db = factory.Create();
        var q = db.ExpenseCategories.AsNoTracking();
        if (activeOnly) q = q.Where(c => c.IsActive);
        // projected (id, names, flags, in-use count) so the browser never materialises the Domain entity itself; the count runs
        // over the whole expenses table, since expenses have no document header to filter by.
        return await q.OrderBy(c => c.Id)
            .Select(c => new ExpenseCategoryRow(c.Id, c.NameAr, c.NameEn, c.IsActive, c.IsSystem, db.Expenses.Count(e => e.CategoryId == c.Id)))
            .ToListAsync();
    }

    // ---------------- Categories --------------------------------------------

    /// <summary>Add (id == null) or rename (otherwise) a category; may deactivate.</summary>
    public async Task<Result<int>> SaveCategoryAsync(int? id, string nameAr, string nameEn, bool isActive)
    {
        if (!session.Has("expenses.manage")) return Result<int>.Fail("err.permission");
        // A null name becomes empty here, and an empty NameEn is later filled from NameAr.
        var ar = (nameAr ?? "").Trim(); var en = (nameEn ?? "").Trim();
        // After trimming, NameAr must be 1–100 characters and NameEn 0–100.
        if (ar.Length == 0 || ar.Length > 100 || en.Length > 100) return Result<int>.Fail("err.expense.categoryName");
        await using var db = factory.Create();
        // Only NameAr must be unique. Excluding the row's own id lets a category be saved again
        // under its current name, for example renaming category 3 to the NameAr it already has.
        if (await db.ExpenseCategories.AnyAsync(c => c.NameAr == ar && c.Id != id)) return Result<int>.Fail("err.expense.categoryExists");
        // An unknown id throws instead of returning a failure Result.
        var cat = id is { } existing ? await db.ExpenseCategories.FirstOrDefaultAsync(x => x.Id == existing) ?? throw new InvalidOperationException("category not found") : new ExpenseCategory();
        if (id == null) db.ExpenseCategories.Add(cat);
        cat.NameAr = ar; cat.NameEn = en.Length == 0 ? ar : en; cat.IsActive = isActive;
        // The audit row is added to the same context, so it is saved together with the category.
        // The detail is "inactive" only when the category is being deactivated.
        audit.Add(db, "expense.category.saved", "ExpenseCategory", ar, isActive ? null : "inactive");
        await db.SaveChangesAsync();
        // For a new category the id is only filled in after SaveChangesAsync.
        return Result<int>.Success(cat.Id);
    }

    // ---------------- Expenses ----------------------------------------------

    /// <summary>Expenses within the (inclusive) date range, most recent first, scoped to <c>expenses.manage</c>. <paramref name="text"/> matches the number, payee, reference or notes.</summary>
    public async Task<IReadOnlyList<ExpenseRow>> ListAsync(DateOnly from, DateOnly to, int? categoryId = null, string? text = null, bool includeCancelled = true)
    {
        if (!session.Has("expenses.manage")) return [];
        await using var db = factory.Create();
        // Both ends of the range are inclusive, so passing the same day as from and to selects
        // that single day.
        var q = db.Expenses.AsNoTracking().Where(e => e.SpentOn >= from && e.SpentOn <= to);
        if (categoryId is { } cat) q = q.Where(e => e.CategoryId == cat);
        // Leaving out cancelled rows keeps only Finalized ones.
        if (!includeCancelled) q = q.Where(e => e.Status == ExpenseStatus.Finalized);
        if (!string.IsNullOrWhiteSpace(text))
        {
            var t = text.Trim();
            // Each optional column is null-checked before Contains, so a missing payee, reference
            // or notes value simply does not match.
            q = q.Where(e => e.Number.Contains(t) || (e.Payee != null && e.Payee.Contains(t)) || (e.Reference != null && e.Reference.Contains(t)) || (e.Notes != null && e.Notes.Contains(t)));
        }
        // projected straight onto the LIST payload so the browser never materialises the Domain entity itself; joined to
        // the category for its name so it reads the same under either language.
        return await q.OrderByDescending(e => e.SpentOn).ThenByDescending(e => e.Id)
            .Join(db.ExpenseCategories, e => e.CategoryId, c => c.Id, (e, c) => new ExpenseRow(e.Id, e.Number, e.SpentOn, e.CategoryId, c.NameAr, c.NameEn, e.Amount, e.Method, e.Reference, e.Payee, e.EmployeeName, e.Notes, e.Status, e.CreatedBy, e.CreatedAtUtc, e.CancelledBy, e.CancelReason, e.AttachmentName))
            .ToListAsync();
    }

    /// <summary>Records one expense. Re-checks every rule (amount bounds, the date is in range, the method, the category exists and is active, the employee, the attachment's type and size) even though the form already showed each one inline — the form is a convenience, not the boundary. Returns the whole created row so the caller can refresh its grid from one value.</summary>
    public async Task<Result<ExpenseRow>> CreateAsync(ExpenseInput input)
    {
        if (!session.Has("expenses.manage")) return Result<ExpenseRow>.Fail("err.permission");
        // The amount must be above zero, at most 1,000,000 and have at most three decimals. 12.345
        // passes, but 12.3456 fails because rounding it gives 12.346.
        if (input.Amount <= 0 || input.Amount > 1_000_000m || decimal.Round(input.Amount, 3) != input.Amount) return Result<ExpenseRow>.Fail("err.expense.amount");
        // Today is the clock's UTC instant converted to the server's local time zone, then cut to
        // a date.
        var today = DateOnly.FromDateTime(clock.UtcNow.ToLocalTime());
        if (input.SpentOn > today) return Result<ExpenseRow>.Fail("err.expense.future");
        // Any date more than five years before today is rejected. The day exactly five years back
        // still passes.
        if (input.SpentOn < today.AddYears(-5)) return Result<ExpenseRow>.Fail("err.expense.tooOld");
        // IsDefined rejects a number cast to the enum that has no named member.
        if (!Enum.IsDefined(input.Method)) return Result<ExpenseRow>.Fail("err.expense.method");
        // raw filename (a display value); rejected when empty, longer than 200 characters or of a type not allowed above.
        string? attachmentName = null;
        if (input.Attachment is { } file)
        {
            // GetFileName drops any directory part of the supplied name, and a null name becomes
            // empty, which then fails.
            attachmentName = Path.GetFileName(file.FileName ?? "");
            if (attachmentName.Length is 0 or > 200 || !AttachmentTypes.Contains(Path.GetExtension(attachmentName).ToLowerInvariant())) return Result<ExpenseRow>.Fail("err.expense.fileType");
            // An empty file or one over 5 MB is rejected.
            if (file.Data.Length is 0 or > MaxAttachmentBytes) return Result<ExpenseRow>.Fail("err.expense.fileSize");
        }

        await using var db = factory.Create();
        // The category must exist and be active. An inactive category still shows on older
        // expenses but cannot take new ones.
        if (!await db.ExpenseCategories.AnyAsync(c => c.Id == input.CategoryId && c.IsActive)) return Result<ExpenseRow>.Fail("err.expense.category");
        // the employee's name is the snapshot this expense keeps (no join back).
        string? employeeName = null;
        if (input.EmployeeId is { } empId)
        {
            // A null result fails the call, whether there is no such user or the user has no
            // FullName.
            employeeName = await db.Users.Where(u => u.Id == empId).Select(u => u.FullName).FirstOrDefaultAsync();
            if (employeeName == null) return Result<ExpenseRow>.Fail("err.user.notFound");
        }

        // The counter step, the expense, the attachment and the audit row commit together. If the
        // transaction is disposed without a commit, none of them are kept.
        await using var tx = await db.Database.BeginTransactionAsync();
        // The number is "EX-" followed by the counter value padded to six digits, so 42 becomes
        // EX-000042.
        var expense = new Domain.Expenses.Expense
        {
            Number = $"EX-{await Common.Counters.NextAsync(db, "expense.next"):000000}",
            SpentOn = input.SpentOn, CategoryId = input.CategoryId, Amount = input.Amount, Method = input.Method,
            Reference = Clean(input.Reference, 60), Payee = Clean(input.Payee, 150), EmployeeId = input.EmployeeId, EmployeeName = employeeName, Notes = Clean(input.Notes, 300),
            Status = ExpenseStatus.Finalized, CreatedBy = session.User?.UserName ?? "", CreatedAtUtc = clock.UtcNow,
            AttachmentName = attachmentName,
        };
        db.Expenses.Add(expense);
        // This first save is needed so expense.Id exists before the attachment row refers to it.
        await db.SaveChangesAsync();
        // The bytes go in a separate attachment row. The expense itself keeps only AttachmentName,
        // for listing.
        if (input.Attachment is { } att) db.ExpenseAttachments.Add(new Domain.Expenses.ExpenseAttachment { ExpenseId = expense.Id, FileName = attachmentName, Data = att.Data });
        audit.Add(db, "expense.created", "Expense", expense.Number, $"{expense.Amount} {expense.Method} {expense.Payee}");
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        // Reading back with the expense's date as both bounds and its number as the text returns
        // the row already joined to its category names.
        var created = await ListAsync(expense.SpentOn, expense.SpentOn, null, expense.Number, true);
        return Result<ExpenseRow>.Success(created.First());
    }

    /// <summary>Cancels an expense outright (there is no approval step). Numbering is untouched, so the next expense keeps counting where this left it.</summary>
    public async Task<Result> CancelAsync(int id, string reason)
    {
        if (!session.Has("expenses.manage")) return Result.Fail("err.permission");
        // The reason is required and must be 1–300 characters after trimming.
        var why = (reason ?? "").Trim();
        if (why.Length is 0 or > 300) return Result.Fail("err.expense.reason");
        await using var db = factory.Create();
        var e = await db.Expenses.FirstOrDefaultAsync(x => x.Id == id);
        if (e == null) return Result.Fail("err.notFound");
        // Cancelling a second time fails, so the first canceller and reason stay in place.
        if (e.Status == ExpenseStatus.Cancelled) return Result.Fail("err.expense.cancelled");
        // CancelledBy is left null when there is no session user, while CreatedBy falls back to an
        // empty string.
        e.Status = ExpenseStatus.Cancelled; e.CancelledBy = session.User?.UserName; e.CancelledAtUtc = clock.UtcNow; e.CancelReason = why;
        audit.Add(db, "expense.cancelled", "Expense", e.Number, $"{e.Amount} · {why}");
        await db.SaveChangesAsync();
        return Result.Success;
    }

    /// <summary>Raw bytes plus filename for opening an expense's single attachment.</summary>
    public async Task<ExpenseFile?> AttachmentAsync(int id)
    {
        if (!session.Has("expenses.manage")) return null;
        await using var db = factory.Create();
        // Returns null when there is no attachment for the id, or when the permission check above
        // fails.
        return await db.ExpenseAttachments.AsNoTracking().Where(a => a.ExpenseId == id)
            .Select(a => new ExpenseFile(a.FileName, a.Data))
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// A blank value becomes null. Anything else is trimmed and cut to max characters, so "  abcd
    /// " with max 2 becomes "ab".
    /// </summary>
    private static string? Clean(string? s, int max) => string.IsNullOrWhiteSpace(s) ? null : (s.Trim().Length <= max ? s.Trim() : s.Trim()[..max]);
}
