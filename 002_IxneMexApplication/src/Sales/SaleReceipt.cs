/*
 * Immutable record holding everything a printed receipt shows for one sale: header details, item
 * lines, money totals, payments tendered, change and status.
 */
namespace IxneMex.Application.Sales;

using IxneMex.Domain.Sales;

public sealed record SaleReceipt(
    Guid Id, string Number, DateTime AtUtc, string TerminalCode,
    string CashierName, string CustomerName, string ShareholderNo,
    IReadOnlyList<ReceiptLine> Lines,
    decimal Subtotal, decimal Discounts, decimal Tax, decimal TaxIncluded, decimal Total,
    IReadOnlyList<ReceiptPayment> Payments, decimal Change, SaleStatus Status);
