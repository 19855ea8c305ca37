namespace IxneMex.Application.Sales;

using IxneMex.Application.Security;
using IxneMex.Domain.Sales;

/// <summary>One returned line.</summary>
/// <param name="SaleLineId">The line being returned.</param>
/// <param name="Qty">How many come back.</param>
/// <param name="Condition">Whether it can go back on the shelf.</param>
/// <param name="Reason">Why — a defective return is written off, and the supplier will want to know.</param>
public sealed record ReturnLineRequest(long SaleLineId, decimal Qty, ReturnCondition Condition, string? Reason);

/// <summary>A return, as the cashier screen submits it.</summary>
/// <param name="SaleId">The sale.</param>
/// <param name="Kind">Refund, exchange or void — reported apart, because they are not the same documents.</param>
/// <param name="Lines">What is coming back.</param>
/// <param name="Reason">Why the customer is returning it.</param>
/// <param name="RefundMethod">How it is refunded.</param>
/// <param name="RefundReference">Receipt number for a card return, card digits reference for a transfer.</param>
/// <param name="Approver">The supervisor who authorised it, when the cashier could not.</param>
public sealed record ReturnRequest(
    Guid SaleId,
    ReturnKind Kind,
    IReadOnlyList<ReturnLineRequest> Lines,
    string Reason,
    PaymentMethod RefundMethod,
    string? RefundReference,
    Approver Approver);
