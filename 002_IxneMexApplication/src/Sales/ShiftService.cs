/*
 * Runs the cashier shift lifecycle for the session's till: opening with a float, summarising
 * takings, and closing with a counted cash figure. Each public method creates and disposes its own
 * database context from the factory, so no tracked entities are shared between calls. CloseAsync
 * first checks ownership, then calls SummaryAsync to compute the totals it freezes onto the shift
 * row, and finally calls SummaryAsync again to return the stored closing values. Opening and
 * closing each write an audit entry through AuditService.
 */
using Microsoft.EntityFrameworkCore;

using IxneMex.Application.Abstractions;
using IxneMex.Domain.Sales;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;

namespace IxneMex.Application.Sales;

/// <summary>
/// Sürekli Satış kasiyer oturumu. Açılışta nakit float kaydedilir; o kasada
/// yapılan her nakit satış/iade bu oturuma bağlanır. Oturum kapatılırken sistemin
/// beklediği nakit (açılış + nakit satışlar − nakit iadeler) sayılanla karşılaştırılır.
/// Aynı kasada aynı anda tek açık oturum.
/// </summary>
public sealed class ShiftService
{
    private readonly IAppDbContextFactory factory;
    private readonly ISessionContext session;
    private readonly AuditService audit;
    private readonly IClock clock;

    public ShiftService(IAppDbContextFactory factory, ISessionContext session, AuditService audit, IClock clock)
    {
        this.factory = factory;
        this.session = session;
        this.audit = audit;
        this.clock = clock;
    }

    /// <summary>
    /// Projects only the opening-side fields, so closing data reaches callers through ShiftSummary
    /// and not ShiftRow.
    /// </summary>
    private static ShiftRow Row(Shift s)
        => new(s.Id, s.TerminalCode, s.UserId, s.UserName, s.OpenedAtUtc, s.OpeningCash, s.Status);

    /// <summary>Bu kasada açık oturum (yoksa null).</summary>
    public async Task<ShiftRow?> CurrentAsync()
    {
        await using var db = factory.Create();
        // The lookup is keyed by the session's terminal, not by user, so it returns whoever opened
        // the shift at this till.
        var s = await db.Shifts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.TerminalCode == session.TerminalCode && x.Status == ShiftStatus.Open);
        return s is null ? null : Row(s);
    }

    /// <summary>Oturum aç. Bu kasada zaten açık oturum varsa reddeder.</summary>
    public async Task<Result<ShiftRow>> OpenAsync(decimal openingCash)
    {
        if (!session.Has("pos.sell")) return Result<ShiftRow>.Fail("err.permission");
        // The float must be between 0 and 100,000 inclusive, so zero is allowed but a negative
        // value is rejected.
        if (openingCash < 0 || openingCash > 100_000) return Result<ShiftRow>.Fail("err.shift.opening");

        await using var db = factory.Create();
        // This pre-check gives the normal rejection; the catch below covers an open that is saved
        // between this check and the save.
        var exists = await db.Shifts.AnyAsync(x =>
            x.TerminalCode == session.TerminalCode && x.Status == ShiftStatus.Open);
        if (exists) return Result<ShiftRow>.Fail("err.shift.alreadyOpen");

        var s = new Shift
        {
            TerminalCode = session.TerminalCode ?? "",
            UserId = session.User!.Id,
            UserName = session.User.UserName,
            OpenedAtUtc = clock.UtcNow,
            OpeningCash = openingCash,
            Status = ShiftStatus.Open,
        };
        db.Shifts.Add(s);
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            // Araya giren eşzamanlı açılış.
            return Result<ShiftRow>.Fail("err.shift.alreadyOpen");
        }
        // The audit entry is saved separately after the shift insert succeeds, so a rejected open
        // leaves no audit record.
        audit.Add(db, "shift.opened", "Shift", s.Id.ToString(), $"float {openingCash}");
        await db.SaveChangesAsync();
        return Result<ShiftRow>.Success(Row(s));
    }

    /// <summary>
    /// Oturum özeti — sisteme göre beklenen nakit. ExpectedCash = açılış nakdi +
    /// nakit satışlar − nakit iadeler (yalnızca bu oturuma bağlı satışlar/iadeler).
    /// </summary>
    public async Task<ShiftSummary?> SummaryAsync(int shiftId)
    {
        await using var db = factory.Create();
        var shift = await db.Shifts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == shiftId);
        if (shift is null) return null;
        // Başkasının oturum finansını görmek için yetki gerekli (oturum açanın kendisi veya yetkili).
        if (shift.UserId != session.User?.Id && !session.Has("shift.manage") && !session.Has("reports.view")) return null;

        // Returned and voided sales still count, because their refunds are subtracted separately
        // from the return rows below.
        var sales = db.Sales.AsNoTracking()
            .Where(x => x.ShiftId == shiftId);
        var salesCount = await sales.CountAsync();
        var grossSales = await sales.SumAsync(x => (decimal?)x.Total) ?? 0m;

        // The sales query is used as a subquery here, so payment totals cover exactly the sales
        // counted above.
        var methodRows = await db.SalePayments.AsNoTracking()
            .Where(p => sales.Select(x => x.Id).Contains(p.SaleId))
            .GroupBy(p => p.Method)
            .Select(g => new MethodTotal(g.Key, g.Count(), g.Sum(p => p.Amount)))
            .ToListAsync();
        var cashSales = methodRows.Where(m => m.Method == PaymentMethod.Cash).Sum(m => m.Amount);

        // Exchange returns are left out of all refund totals, including the return count.
        var returnRows = await db.Returns.AsNoTracking()
            .Where(r => r.ShiftId == shiftId && r.Kind != ReturnKind.Exchange)
            .Select(r => new { r.RefundMethod, r.Total })
            .ToListAsync();
        var cashRefunds = returnRows.Where(r => r.RefundMethod == PaymentMethod.Cash).Sum(r => r.Total);
        // Every method other than Cash and OnAccount is counted as card, so any new method falls
        // into CardSales.
        var cardSales = methodRows.Where(m => m.Method is not (PaymentMethod.Cash or PaymentMethod.OnAccount)).Sum(m => m.Amount);

        return new ShiftSummary(
            Row(shift),
            salesCount,
            grossSales,
            cashSales,
            cardSales,
            methodRows.OrderBy(m => m.Method).ToList(),
            ExpectedCash: shift.OpeningCash + cashSales - cashRefunds,
            shift.CountedCash,
            shift.Difference,
            shift.ClosedAtUtc,
            shift.ClosedBy,
            returnRows.Sum(r => r.Total),
            cashRefunds,
            returnRows.Count);
    }

    /// <summary>Oturumu kapat — sayılan nakit fiziksel sayım (kasada sayılan miktarı gir), sistem beklenen
    /// hesaplanır; farkı (±) kaydet. Yalnızca açan/yetkili kapatabilir.</summary>
    public async Task<Result<ShiftSummary>> CloseAsync(int shiftId, decimal countedCash, string? note = null)
    {
        // The counted-cash ceiling is 1,000,000, ten times the opening-float limit.
        if (countedCash < 0 || countedCash > 1_000_000) return Result<ShiftSummary>.Fail("err.shift.counted");

        // This separate lookup returns notFound and permission as distinct errors, which
        // SummaryAsync's null result cannot do.
        await using (var check = factory.Create())
        {
            var ownerId = await check.Shifts.AsNoTracking().Where(x => x.Id == shiftId).Select(x => (int?)x.UserId).FirstOrDefaultAsync();
            if (ownerId is null) return Result<ShiftSummary>.Fail("err.notFound");
            if (ownerId != session.User?.Id && !session.Has("shift.manage")) return Result<ShiftSummary>.Fail("err.permission");
        }

        var summary = await SummaryAsync(shiftId);
        if (summary is null) return Result<ShiftSummary>.Fail("err.notFound");
        // Only an open shift can be closed, so a second close fails here and the stored figures
        // stay unchanged.
        if (summary.Shift.Status != ShiftStatus.Open) return Result<ShiftSummary>.Fail("err.shift.closed");
        if (summary.Shift.UserId != session.User?.Id && !session.Has("shift.manage")) return Result<ShiftSummary>.Fail("err.permission");

        await using var db = factory.Create();
        var shift = await db.Shifts.FirstAsync(x => x.Id == shiftId);
        shift.Status = ShiftStatus.Closed;
        shift.ClosedAtUtc = clock.UtcNow;
        shift.ClosedBy = session.User?.UserName;
        // The computed totals are frozen onto the row, so later edits to sales do not change the
        // closed shift's figures.
        shift.SalesCount = summary.SalesCount;
        shift.CashSales = summary.CashSales;
        shift.CardSales = summary.CardSales;
        shift.ExpectedCash = summary.ExpectedCash;
        shift.CountedCash = countedCash;
        // Negative means a shortage: counting 1,500 against an expected 1,550 stores −50.
        shift.Difference = countedCash - summary.ExpectedCash;
        // Notes longer than 300 characters are cut to their first 300 characters, and null stays
        // null.
        shift.Note = note is { Length: > 300 } ? note[..300] : note;
        audit.Add(db, "shift.closed", "Shift", shift.Id.ToString(),
            $"expected {shift.ExpectedCash}, counted {countedCash}, diff {shift.Difference}");
        await db.SaveChangesAsync();

        // Re-reading returns the counted cash, difference and closing time just saved, which the
        // earlier summary lacked.
        summary = await SummaryAsync(shiftId);
        return Result<ShiftSummary>.Success(summary!);
    }
}
