namespace IxneMex.Application.Sales;

using IxneMex.Domain.Sales;

/// <summary>
/// One sold line together with how much of it has already been returned and the refund value of one unit.
/// </summary>
/// <param name="SaleLineId">The line being returned.</param>
/// <param name="NameAr">Arabic name for the cashier screen.</param>
/// <param name="NameEn">English name.</param>
/// <param name="Sku">SKU.</param>
/// <param name="Serial">Serialised unit, when the line sold one.</param>
/// <param name="UnitCode">Entered unit.</param>
/// <param name="SoldQty">Quantity on the original line.</param>
/// <param name="ReturnedQty">Quantity already returned against this line.</param>
/// <param name="UnitRefund">What one unit is worth back — unit price less the line's discount and tax share per unit.</param>
/// <param name="WholeUnits">True for anything bought by each.</param>
public sealed record ReturnableLine(
    long SaleLineId,
    string NameAr,
    string NameEn,
    string Sku,
    string? Serial,
    string UnitCode,
    decimal SoldQty,
    decimal ReturnedQty,
    decimal UnitRefund,
    bool WholeUnits)
{
    /// <summary>What is still to be returned against this line.</summary>
    public decimal Remaining => SoldQty - ReturnedQty;
}

/// <summary>A sale as it can be returned against — what sold, what is already back, and what the till was paid with.</summary>
/// <param name="SaleId">The sale.</param>
/// <param name="Number">Its number, for the cashier screen.</param>
/// <param name="AtUtc">When it ended.</param>
/// <param name="CashierName">Who rang it.</param>
/// <param name="CustomerName">Who it was sold to.</param>
/// <param name="Total">What was charged.</param>
/// <param name="Status">Sale status — only a completed sale is returnable.</param>
/// <param name="PaidWith">How the customer paid, in order — what the till has to be able to refund.</param>
/// <param name="Lines">The sold lines.</param>
/// <param name="AlreadyReturned">What has been returned against it before.</param>
public sealed record ReturnableSale(
    Guid SaleId,
    string Number,
    DateTime AtUtc,
    string CashierName,
    string? CustomerName,
    decimal Total,
    SaleStatus Status,
    IReadOnlyList<PaymentMethod> PaidWith,
    IReadOnlyList<ReturnableLine> Lines,
    decimal AlreadyReturned);
