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

/// <summary>One line of a printed receipt; Discount is the line's own plus its share of the invoice discount.</summary>
public sealed record ReceiptLine(
    string NameAr, string NameEn, string? Serial, decimal Qty, string UnitCode, decimal UnitPrice, decimal Discount, decimal Total);

/// <summary>One payment on a receipt: what was kept and what was handed over.</summary>
public sealed record ReceiptPayment(PaymentMethod Method, decimal Amount, decimal Tendered, string? Reference);

/// <summary>One tender the till hands to the sale.</summary>
public sealed record PaymentInput(PaymentMethod Method, decimal Amount, string? Reference);

/// <summary>An exchange return's credit not yet spent on a sale.</summary>
public sealed record ExchangeCredit(Guid Id, string Number, decimal Amount);
