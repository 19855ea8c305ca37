/*
 * Holds an accepted return as immutable records: a receipt header with cashier, approval and
 * refund details, plus a list of per-item lines, each with its own amount, condition and optional
 * reason.
 */
using IxneMex.Domain.Sales;

namespace IxneMex.Application.Sales;

/// <summary>
/// An immutable snapshot of a completed return — the print-quality record the
/// module hands back.
/// </summary>
public sealed record ReturnReceipt(
    Guid Id,
    string Number,
    ReturnKind Kind,
    string? SaleNumber,        // null for a free return
    DateTime AtUtc,
    string TerminalCode,
    string? CashierName,
    string? ApprovedByName,
    string? ApprovalMethod,
    string? Reason,            // the return's own reason
    IReadOnlyList<ReturnReceiptLine> Lines,
    decimal Total,
    PaymentMethod RefundMethod,
    string? RefundReference);

/// <summary>
/// One returned item, with its name in two forms; Serial and Reason may be null, and this Reason is
/// separate from the receipt's own.
/// </summary>
public sealed record ReturnReceiptLine(
    string NameAr,
    string NameEn,
    string? Serial,
    decimal Qty,
    decimal Amount,
    ReturnCondition Condition,
    string? Reason);
