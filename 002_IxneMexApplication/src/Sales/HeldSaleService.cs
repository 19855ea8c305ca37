/*
 * Puts a cart aside and brings it back: the cart's snapshot is stored as JSON in HeldSales with
 * who held it, where, its line count and total; recalling a held sale hands the snapshot back and
 * takes it off the list.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Sales;

namespace IxneMex.Application.Sales;

/// <summary>One held sale as the recall list shows it.</summary>
public sealed record HeldRow(int Id, DateTime HeldAtUtc, string UserName, string TerminalCode, int ItemCount, decimal Total);

public sealed class HeldSaleService(IAppDbContextFactory factory, ISessionContext session, AuditService audit, IClock clock)
{
    /// <summary>Holds the cart; the number the till shows is the held sale's id.</summary>
    public async Task<Result<int>> HoldAsync(CartSnapshot snapshot, int lineCount, decimal total, string? shareholderNo)
    {
        if (!session.Has("pos.hold")) return Result<int>.Fail("err.permission");
        if (snapshot.Lines.Count == 0) return Result<int>.Fail("err.cart.empty");
        await using var db = factory.Create();
        var held = new HeldSale
        {
            SnapshotJson = JsonSerializer.Serialize(snapshot), HeldAtUtc = clock.UtcNow,
            UserId = session.User!.Id, UserName = session.User.UserName, TerminalCode = session.TerminalCode ?? "",
            ItemCount = lineCount, Total = total, ShareholderNo = shareholderNo
        };
        db.HeldSales.Add(held);
        await db.SaveChangesAsync();
        audit.Add(db, "sale.held", "HeldSale", held.Id.ToString(), $"{lineCount} lines, {total}");
        await db.SaveChangesAsync();
        return Result<int>.Success(held.Id);
    }

    public async Task<IReadOnlyList<HeldRow>> ListAsync()
    {
        if (!session.Has("pos.sell")) return [];
        await using var db = factory.Create();
        return await db.HeldSales.AsNoTracking().OrderBy(h => h.Id)
            .Select(h => new HeldRow(h.Id, h.HeldAtUtc, h.UserName, h.TerminalCode, h.ItemCount, h.Total)).ToListAsync();
    }

    /// <summary>The held cart, taken off the list; a sale another till recalled first is gone.</summary>
    public async Task<Result<CartSnapshot>> RecallAsync(int id)
    {
        if (!session.Has("pos.sell")) return Result<CartSnapshot>.Fail("err.permission");
        await using var db = factory.Create();
        var held = await db.HeldSales.FirstOrDefaultAsync(h => h.Id == id);
        if (held is null) return Result<CartSnapshot>.Fail("err.held.gone");
        db.HeldSales.Remove(held);
        audit.Add(db, "sale.recalled", "HeldSale", id.ToString(), $"{held.ItemCount} lines, {held.Total}");
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateConcurrencyException) { return Result<CartSnapshot>.Fail("err.held.gone"); }
        return Result<CartSnapshot>.Success(JsonSerializer.Deserialize<CartSnapshot>(held.SnapshotJson)!);
    }
}
