/*
 * Handles supplier back-office work behind session permission checks: listing suppliers with
 * posted purchase and payment totals, saving supplier details, recording payments and building
 * dated statements. Each method opens its own database context from the factory and disposes it
 * when it finishes. Writes save the entity first and then add and save an audit entry that uses
 * the new Id. StatementAsync gets its supplier header from ListAsync, so the header carries the
 * same totals as the list.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Purchasing;

namespace IxneMex.Application.Purchasing;

public sealed class SupplierService
{
    private readonly IAppDbContextFactory _factory;
    private readonly ISessionContext _session;
    private readonly AuditService _audit;
    private readonly IClock _clock;

    public SupplierService(IAppDbContextFactory factory, ISessionContext session, AuditService audit, IClock clock)
    {
        _factory = factory;
        _session = session;
        _audit = audit;
        _clock = clock;
    }

    public async Task<IReadOnlyList<SupplierRow>> ListAsync(string? text = null, bool activeOnly = false)
    {
        // Either permission allows listing. A caller with neither permission gets an empty list,
        // not a failure.
        if (!_session.Has("purchases.manage") && !_session.Has("products.manage"))
            return Array.Empty<SupplierRow>();
        await using var db = _factory.Create();
        IQueryable<Supplier> q = db.Suppliers.AsNoTracking();
        if (activeOnly) q = q.Where(s => s.IsActive);
        if (!string.IsNullOrWhiteSpace(text))
        {
            var t = text.Trim();
            q = q.Where(s => s.Name.Contains(t) || (s.Phone != null && s.Phone.Contains(t)) || (s.ContactPerson != null && s.ContactPerson.Contains(t)));
        }
        // The totals and last invoice date run as subqueries for each supplier. Only received
        // purchases count, but every payment counts. The nullable casts make an empty Sum give
        // null, which becomes 0m. The last invoice date stays null when the supplier has no received
        // purchase.
        return await q.OrderBy(s => s.Name)
            .Select(s => new SupplierRow(s.Id, s.Name, s.ContactPerson, s.Phone, s.Email, s.Address, s.TaxNo,
                s.PaymentTermsDays, s.Notes, s.IsActive,
                db.Purchases.Where(p => p.SupplierId == s.Id && p.Status == PurchaseStatus.Received).Sum(p => (decimal?)p.Total) ?? 0m,
                db.SupplierPayments.Where(p => p.SupplierId == s.Id).Sum(p => (decimal?)p.Amount) ?? 0m,
                db.Purchases.Where(p => p.SupplierId == s.Id && p.Status == PurchaseStatus.Received).Max(p => (DateOnly?)p.InvoiceDate)))
            .ToListAsync();
    }

    public async Task<Result<int>> SaveAsync(SupplierInput input)
    {
        if (!_session.Has("purchases.manage")) return Result<int>.Fail("err.permission");
        var name = (input.Name ?? "").Trim();
        // The name is checked after trimming, so an all-space name has length 0 and is rejected.
        if (name.Length is > 150 or 0) return Result<int>.Fail("err.supplier.name");
        if (input.PaymentTermsDays is < 0 or > 365) return Result<int>.Fail("err.supplier.terms");
        var email = string.IsNullOrWhiteSpace(input.Email) ? null : input.Email.Trim();
        // A blank email is stored as null. Otherwise the only checks are that it contains '@' and
        // is at most 120 characters.
        if (email is not null && (!email.Contains('@') || email.Length > 120))
            return Result<int>.Fail("err.supplier.email");

        await using var db = _factory.Create();
        // The name must be unique among other suppliers. For a new supplier Id is null, so any
        // existing supplier with the same name blocks the save.
        if (await db.Suppliers.AnyAsync(s => s.Name == name && s.Id != input.Id))
            return Result<int>.Fail("err.supplier.exists");

        Supplier s;
        if (input.Id is { } id)
            s = await db.Suppliers.FirstOrDefaultAsync(x => x.Id == id) ?? throw new InvalidOperationException("supplier");
        else
            s = db.Suppliers.Add(new Supplier { CreatedAtUtc = _clock.UtcNow }).Entity;

        s.Name = name;
        s.ContactPerson = Clean(input.ContactPerson);
        s.Phone = Clean(input.Phone);
        s.Email = email;
        s.Address = Clean(input.Address);
        s.TaxNo = Clean(input.TaxNo);
        s.PaymentTermsDays = input.PaymentTermsDays;
        s.Notes = Clean(input.Notes);
        s.IsActive = input.IsActive;
        // The first save gives a new supplier its Id, so the audit entry records the real key. The
        // second save stores that audit entry.
        await db.SaveChangesAsync();
        _audit.Add(db, "supplier.saved", nameof(Supplier), s.Id.ToString(), s.Name);
        await db.SaveChangesAsync();
        return Result<int>.Success(s.Id);
    }

    /// <summary>
    /// Turns null, empty or whitespace-only text into null and trims everything else.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Records a manual payment to (or refund from) a supplier. Reference is display-only — no double-payment detection.</summary>
    public async Task<Result<int>> PayAsync(SupplierPaymentInput input)
    {
        if (!_session.Has("purchases.manage")) return Result<int>.Fail("err.permission");
        if (input.Amount is <= 0m or > 10_000_000m) return Result<int>.Fail("err.supplier.payAmount");
        // Allows at most three decimal places. For example, 12.345 passes, but 12.3456 rounds to
        // 12.346 and is rejected.
        if (decimal.Round(input.Amount, 3) != input.Amount) return Result<int>.Fail("err.supplier.payAmount");
        var today = DateOnly.FromDateTime(_clock.UtcNow.ToLocalTime());
        // Today comes from the clock converted to local time. A payment date up to one day ahead
        // is accepted, and there is no lower limit.
        if (input.PaidOn > today.AddDays(1)) return Result<int>.Fail("err.supplier.payDate");

        await using var db = _factory.Create();
        // Only checks that the supplier exists, so inactive suppliers can still be paid.
        if (!await db.Suppliers.AnyAsync(s => s.Id == input.SupplierId)) return Result<int>.Fail("err.notFound");

        var pay = new SupplierPayment
        {
            SupplierId = input.SupplierId,
            PaidOn = input.PaidOn,
            Amount = input.Amount,
            Method = input.Method,
            Reference = Clean(input.Reference),
            Notes = Clean(input.Notes),
            CreatedBy = _session.User?.UserName ?? "",
            CreatedAtUtc = _clock.UtcNow,
        };
        db.SupplierPayments.Add(pay);
        await db.SaveChangesAsync();
        _audit.Add(db, "supplier.paid", nameof(Supplier), input.SupplierId.ToString(),
            $"{input.Amount} {input.Method} {pay.Reference}");
        await db.SaveChangesAsync();
        return Result<int>.Success(pay.Id);
    }

    /// <summary>Supplier statement over a date range: opening balance to date, every posted invoice and payment inside the range with a running balance, and the closing balance.</summary>
    public async Task<SupplierStatement?> StatementAsync(int supplierId, DateOnly from, DateOnly to)
    {
        if (!_session.Has("purchases.manage")) return null;
        // Loads the full supplier list, active and inactive, and picks the header row for this
        // supplier.
        var supplier = (await ListAsync()).FirstOrDefault(s => s.Id == supplierId);
        if (supplier is null) return null;

        await using var db = _factory.Create();
        var purch = db.Purchases.AsNoTracking().Where(p => p.SupplierId == supplierId && p.Status == PurchaseStatus.Received);
        var pays = db.SupplierPayments.AsNoTracking().Where(p => p.SupplierId == supplierId);

        decimal invSum = await purch.Where(p => p.InvoiceDate < from).SumAsync(p => (decimal?)p.Total) ?? 0m;
        decimal paySum = await pays.Where(p => p.PaidOn < from).SumAsync(p => (decimal?)p.Amount) ?? 0m;
        // The opening balance is posted invoices dated before from minus payments dated before
        // from. A positive value means the shop owes the supplier.
        decimal opening = invSum - paySum;

        // Both ends of the range are inclusive. If from is after to, there are no rows and the
        // closing balance equals the opening balance.
        var invRows = await purch.Where(p => p.InvoiceDate >= from && p.InvoiceDate <= to)
            .Select(p => new { Date = p.InvoiceDate, p.Id, p.Number, p.SupplierInvoiceNo, p.Total }).ToListAsync();
        var payRows = await pays.Where(p => p.PaidOn >= from && p.PaidOn <= to)
            .Select(p => new { Date = p.PaidOn, p.Id, p.Method, p.Reference, p.Amount }).ToListAsync();

        // Kind 0 sorts purchases before payments on the same date, and Id breaks ties. Payment
        // numbers zero-pad the Id, so Id 42 becomes PAY-000042.
        var merged = invRows.Select(p => (Date: p.Date, Kind: 0, p.Id, StatementKind.Purchase, Number: p.Number,
                Ref: p.SupplierInvoiceNo, Debit: p.Total, Credit: 0m, Method: (SupplierPaymentMethod?)null))
            .Concat(payRows.Select(p => (Date: p.Date, Kind: 1, p.Id, StatementKind.Payment, Number: $"PAY-{p.Id:000000}",
                Ref: p.Reference, Debit: 0m, Credit: p.Amount, Method: (SupplierPaymentMethod?)p.Method)))
            .OrderBy(e => e.Date).ThenBy(e => e.Kind).ThenBy(e => e.Id);

        var rows = new List<StatementRow>();
        decimal run = opening;
        foreach (var e in merged)
        {
            // Invoices add to the balance and payments subtract from it. For example, opening 100
            // plus an invoice of 50 gives 150, then a payment of 30 gives 120. The last value of
            // run is the closing balance.
            run += e.Debit - e.Credit;
            // Item4 is the unnamed StatementKind element of the tuple.
            rows.Add(new StatementRow(e.Date, e.Item4, e.Number, e.Ref, e.Debit, e.Credit, run, e.Method));
        }
        return new SupplierStatement(supplier, from, to, opening, rows, run);
    }
}
