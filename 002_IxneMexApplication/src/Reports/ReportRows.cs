/*
 * Immutable report result rows; category rows compute their profit and margin from revenue and
 * cost instead of storing them.
 */
using IxneMex.Domain.Sales;

namespace IxneMex.Application.Reports;

public sealed record CategoryReportRow(int? CategoryId, string? NameAr, string? NameEn,
    decimal Qty, decimal Revenue, decimal Cost)
{
    public decimal Profit => Revenue - Cost;
    /// <summary>
    /// Margin is a percent of revenue to one decimal place, or 0 when revenue is 0 to avoid
    /// dividing by zero; revenue 200 and cost 150 give 25.0.
    /// </summary>
    public decimal Margin => Revenue == 0 ? 0 : Math.Round(Profit * 100m / Revenue, 1);
}

public sealed record CashierReportRow(string Name, int Invoices, decimal Sales,
    int Returns, decimal Refunded);

public sealed record TaxReportRow(decimal Percent, decimal Taxable, decimal Tax);

public sealed record ConditionReportRow(ReturnCondition Condition, int Lines, decimal Qty, decimal Amount);

public sealed record ExpenseReportRow(int CategoryId, string? NameAr, string? NameEn,
    int Count, decimal Amount);
