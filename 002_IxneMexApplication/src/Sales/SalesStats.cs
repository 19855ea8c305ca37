/*
 * Summary figures over a group of sales, carried as one immutable value.
 */
namespace IxneMex.Application.Sales;

public sealed record SalesStats(int Count, decimal Total, decimal Average, decimal GrossProfit);
