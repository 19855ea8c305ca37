/*
 * Immutable report records; derived figures are computed on read from stored totals, with ratios
 * guarded against a zero divisor and each row adding one difference.
 */
using IxneMex.Domain.Sales;
using System;

namespace IxneMex.Application.Reports;

/// <summary>الملخّص المالي للفترة — يُحسب على الخادم وحده.</summary>
public sealed record ReportSummary(
    int Invoices,
    decimal GrossSales,
    decimal Discounts,
    decimal Sales,     // المبيعات بعد الخصم شاملة الضريبة (صافي الفترة للفواتير)
    decimal Tax,
    int ReturnsCount,
    decimal Returns,
    decimal ReturnsTax,
    decimal Revenue,
    decimal Cogs,      // بصافي المردود
    decimal StockLosses,
    decimal Expenses,
    int ExpensesCount)
{
    public decimal NetSales => Sales - Returns;
    public decimal NetTax => Tax - ReturnsTax;
    public decimal GrossProfit => Revenue - Cogs;
    /// <summary>
    /// Gross profit less stock losses and expenses, so GrossProfit 50, StockLosses 5 and Expenses
    /// 10 give 35.
    /// </summary>
    public decimal NetProfit => GrossProfit - StockLosses - Expenses;
    /// <summary>
    /// Zero invoices yields 0; otherwise the quotient is rounded to three places, so Sales 100 over
    /// 3 invoices gives 33.333.
    /// </summary>
    public decimal AverageBasket => Invoices == 0 ? 0 : decimal.Round(Sales / Invoices, 3);
    /// <summary>
    /// Gross profit as a percentage of revenue to one place, so GrossProfit 50 on Revenue 200 gives
    /// 25.0; zero revenue yields 0.
    /// </summary>
    public decimal GrossMargin => Revenue == 0 ? 0 : decimal.Round(GrossProfit * 100m / Revenue, 1);
}

/// <summary>صف في التقرير اليومي.</summary>
public sealed record DayRow(DateOnly Date, int Invoices, decimal Sales, decimal Returns, decimal GrossProfit)
{
    public decimal Net => Sales - Returns;
}

/// <summary>صف في تقرير طرائق الدفع (بصافي المردود).</summary>
public sealed record MethodRow(PaymentMethod Method, int Count, decimal Received, decimal Refunded)
{
    public decimal Net => Received - Refunded;
}

/// <summary>أداء صنف — لقطته وقت البيع.</summary>
public sealed record ProductReportRow(
    int ProductId, string Sku, string NameAr, string NameEn,
    decimal Qty, decimal Revenue, decimal Cost)
{
    public decimal Profit => Revenue - Cost;
}
