/*
 * One-row summary of a sale for listings, with payment methods flattened into a single string.
 */
namespace IxneMex.Application.Sales;

using IxneMex.Domain.Sales;

public sealed record SaleRow(
    Guid Id, string Number, DateTime AtUtc, string TerminalCode, string CashierName, string CustomerName,
    int Lines, decimal Total, string Methods, SaleStatus Status);
