/*
 * Carries one till shift's closing figures as a single immutable value.
 */
namespace IxneMex.Application.Sales;

/// <summary>
/// Refunds, CashRefunds and ReturnsCount default to zero when omitted; record equality compares
/// ByMethod by list reference, not contents.
/// </summary>
public sealed record ShiftSummary(
    ShiftRow Shift, int SalesCount, decimal SalesTotal,
    decimal CashSales, decimal CardSales,
    IReadOnlyList<MethodTotal> ByMethod,
    decimal ExpectedCash, decimal? CountedCash, decimal? Difference,
    DateTime? ClosedAtUtc, string? ClosedBy,
    decimal Refunds = 0m, decimal CashRefunds = 0m, int ReturnsCount = 0);
