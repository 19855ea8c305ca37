/*
 * Searches customers and creates or edits them, with each call opening and disposing its own
 * database context from the factory. Search applies the active filter and text match, orders by
 * name, caps the count, and works out each customer's completed-sale count and total inside the
 * same query. Save checks permission, validates the name and phone, and rejects a phone that
 * another customer already has. It then creates or updates the customer and writes an audit entry.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Sales;

namespace IxneMex.Application.Sales;

/// <summary>
/// Customer save + search. Saving requires <c>pos.sell</c>.
/// </summary>
public sealed class CustomerService
{
    private readonly IAppDbContextFactory _factory;
    private readonly ISessionContext _session;
    private readonly AuditService _audit;
    private readonly IClock _clock;

    public CustomerService(
        IAppDbContextFactory factory,
        ISessionContext session,
        AuditService audit,
        IClock clock)
    {
        _factory = factory;
        _session = session;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>
    /// Search by name / phone / shareholder no. Empty <paramref name="text"/> returns everyone (capped).
    /// </summary>
    public async Task<IReadOnlyList<CustomerRow>> SearchAsync(string? text, bool activeOnly = false, int take = 200)
    {
        await using var db = _factory.Create();
        var q = db.Customers.AsNoTracking();
        if (activeOnly) q = q.Where(c => c.IsActive);
        if (!string.IsNullOrWhiteSpace(text))
        {
            // The trimmed text matches a name or phone as a substring, but a shareholder number
            // only exactly.
            var t = text.Trim();
            q = q.Where(c => c.Name.Contains(t)
                            || (c.Phone != null && c.Phone.Contains(t))
                            || c.ShareholderNo == t);
        }

        // Ordering comes before Take, so the cap keeps the first names alphabetically. Casting to
        // decimal? lets a customer with no completed sales sum to null, which becomes 0.
        return await q.OrderBy(c => c.Name).Take(take)
            .Select(c => new CustomerRow(
                c.Id, c.Name, c.Phone, c.ShareholderNo, c.Notes, c.IsActive,
                db.Sales.Count(s => s.CustomerId == c.Id && s.Status == SaleStatus.Completed),
                db.Sales.Where(s => s.CustomerId == c.Id && s.Status == SaleStatus.Completed)
                    .Sum(s => (decimal?)s.Total) ?? 0m))
            .ToListAsync();
    }

    /// <summary>Display name only.</summary>
    public async Task<string?> NameAsync(int id)
    {
        await using var db = _factory.Create();
        // Null when no customer has this id.
        return await db.Customers.Where(c => c.Id == id).Select(c => c.Name).FirstOrDefaultAsync();
    }

    public async Task<Result<int>> SaveAsync(CustomerInput input)
    {
        if (!_session.Has("pos.sell")) return Result<int>.Fail("err.permission");
        var name = (input.Name ?? "").Trim();
        // Length is checked after trimming, so a name of only spaces fails as empty.
        if (name.Length is > 120 or 0) return Result<int>.Fail("err.customer.name");
        var phone = string.IsNullOrWhiteSpace(input.Phone) ? null : input.Phone!.Trim();
        // A blank phone is stored as none. Otherwise it may hold only digits, spaces, plus and
        // hyphen, up to 30 characters.
        if (phone is { Length: > 30 } || phone is not null && !phone.All(c => char.IsAsciiDigit(c) || c is ' ' or '+' or '-'))
            return Result<int>.Fail("err.customer.phone");

        await using var db = _factory.Create();
        // Excluding the input's own Id lets an update keep its current phone.
        if (phone is not null && await db.Customers.AnyAsync(c => c.Phone == phone && c.Id != input.Id))
            return Result<int>.Fail("err.customer.phoneExists");

        // An unknown Id throws instead of returning a failed result.
        var c = input.Id is { } id
            ? await db.Customers.FirstOrDefaultAsync(x => x.Id == id)
                ?? throw new InvalidOperationException("customer")
            : db.Customers.Add(new Customer { CreatedAtUtc = _clock.UtcNow }).Entity;

        c.Name = name;
        c.Phone = phone;
        c.ShareholderNo = string.IsNullOrWhiteSpace(input.ShareholderNo) ? null : input.ShareholderNo.Trim();
        c.Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim();
        c.IsActive = input.IsActive;

        // The customer is saved first so a new one has its Id before the audit entry records it.
        // The second save stores that entry.
        await db.SaveChangesAsync();
        _audit.Add(db, "customer.saved", "Customer", c.Id.ToString(), c.Name);
        await db.SaveChangesAsync();
        return Result<int>.Success(c.Id);
    }
}
