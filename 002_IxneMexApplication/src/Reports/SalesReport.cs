namespace IxneMex.Application.Reports;

/// <summary>The sales report, assembled from the raw first-stage rows.</summary>
public sealed record SalesReport(
    DateOnly From,
    DateOnly To,
    ReportSummary Summary,
    IReadOnlyList<DayRow> Days,
    IReadOnlyList<MethodRow> Methods,
    IReadOnlyList<CategoryReportRow> Categories,
    IReadOnlyList<ProductReportRow> Products,
    IReadOnlyList<CashierReportRow> Cashiers,
    IReadOnlyList<TaxReportRow> Taxes,
    IReadOnlyList<ConditionReportRow> ReturnConditions,
    IReadOnlyList<ExpenseReportRow> Expenses);
