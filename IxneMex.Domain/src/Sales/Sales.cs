/*
 * Models the till's side: a Sale with its lines and payments, returns against a sale, cashier
 * shifts, customers and sales put on hold. A sale's Guid id is the cart's own. Lines and payments
 * point back by SaleId, return lines by ReturnId, and each return line names the sale line it
 * takes back by SaleLineId. A shift records its opening cash and stores the expected cash, the
 * counted cash and the difference.
 */
namespace IxneMex.Domain.Sales;

/// <summary>
/// Completed is member 0, so a sale whose status is never set counts as completed.
/// </summary>
public enum SaleStatus { Completed, Voided, Returned }

/// <summary>
/// Both SalePayment.Method and SaleReturn.RefundMethod use this enum; Cash is member 0 and is the
/// default for both.
/// </summary>
public enum PaymentMethod { Cash, Knet, Visa, MasterCard, Credit, OnAccount }

public enum ReturnKind { Refund, Exchange, Void }

public enum ReturnCondition { Good, Defective, Damaged }

/// <summary>
/// Open is set explicitly to 0, so a new shift starts open.
/// </summary>
public enum ShiftStatus { Open = 0, Closed }

/// <summary>A completed sale; its id is the cart's, set by the caller.</summary>
public class Sale
{
    public Guid Id { get; set; }
    public string Number { get; set; } = "";
    public string TerminalCode { get; set; } = "";
    public int ShiftId { get; set; }
    public int CashierId { get; set; }
    public string CashierName { get; set; } = "";
    public int? CustomerId { get; set; }
    public string? ShareholderNo { get; set; }
    public SaleStatus Status { get; set; }
    public DateTime AtUtc { get; set; }
    public decimal Subtotal { get; set; }
    public decimal LineDiscounts { get; set; }
    public decimal InvoiceDiscount { get; set; }
    public decimal Tax { get; set; }
    public decimal TaxIncluded { get; set; }
    public decimal Total { get; set; }
    public decimal Paid { get; set; }
    public decimal Change { get; set; }
    public decimal CostTotal { get; set; }
    public List<SaleLine> Lines { get; set; } = [];
    public List<SalePayment> Payments { get; set; } = [];
}

public class SaleLine
{
    public long Id { get; set; }
    public Guid SaleId { get; set; }
    public int LineNo { get; set; }
    public int ProductId { get; set; }
    public int? VariantId { get; set; }
    /// <summary>
    /// The names, SKU, code and unit code are stored on the line as text, not through a product
    /// reference, so the line carries its own description.
    /// </summary>
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string Sku { get; set; } = "";
    public string Code { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public string? Serial { get; set; }
    public decimal Factor { get; set; } = 1;
    public decimal Qty { get; set; }
    public decimal BaseQty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal ListPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal InvoiceDiscountShare { get; set; }
    public decimal Net { get; set; }
    public decimal TaxPercent { get; set; }
    public bool TaxInclusive { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public decimal UnitCost { get; set; }
}

public class SalePayment
{
    public int Id { get; set; }
    public Guid SaleId { get; set; }
    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }
    public decimal Tendered { get; set; }
    public string? Reference { get; set; }
}

public class SaleReturn
{
    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public string? SaleNumber { get; set; }
    public string Number { get; set; } = "";
    public ReturnKind Kind { get; set; }
    public string TerminalCode { get; set; } = "";
    public int ShiftId { get; set; }
    public int CashierId { get; set; }
    public string CashierName { get; set; } = "";
    public int? ApprovedById { get; set; }
    public string? ApprovedByName { get; set; }
    public string ApprovalMethod { get; set; } = "";
    public string Reason { get; set; } = "";
    public PaymentMethod RefundMethod { get; set; }
    public string? RefundReference { get; set; }
    public DateTime AtUtc { get; set; }
    public decimal Total { get; set; }
    public Guid? ExchangeSaleId { get; set; }
    public List<SaleReturnLine> Lines { get; set; } = [];
}

public class SaleReturnLine
{
    public int Id { get; set; }
    public Guid ReturnId { get; set; }
    /// <summary>
    /// A long, to match the type of SaleLine.Id.
    /// </summary>
    public long SaleLineId { get; set; }
    public int ProductId { get; set; }
    public int? VariantId { get; set; }
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string? Reason { get; set; }
    public string? Serial { get; set; }
    public decimal Qty { get; set; }
    public decimal BaseQty { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Good is member 0, so it is the condition of a returned item whose condition is never set.
    /// </summary>
    public ReturnCondition Condition { get; set; }
    public bool Restocked { get; set; }
}

public class Shift
{
    public int Id { get; set; }
    public string TerminalCode { get; set; } = "";
    public int UserId { get; set; }
    public string UserName { get; set; } = "";
    public DateTime OpenedAtUtc { get; set; }
    public decimal OpeningCash { get; set; }
    public ShiftStatus Status { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public string? ClosedBy { get; set; }
    public int SalesCount { get; set; }
    public decimal CashSales { get; set; }
    public decimal CardSales { get; set; }
    public decimal ExpectedCash { get; set; }
    /// <summary>
    /// CountedCash and Difference are nullable, so a shift that has no cash count yet holds null
    /// rather than zero.
    /// </summary>
    public decimal? CountedCash { get; set; }
    public decimal? Difference { get; set; }
    public string? Note { get; set; }
}

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Phone { get; set; }
    public string? ShareholderNo { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>A sale put aside at the till: the cart's snapshot as JSON, recalled later.</summary>
public class HeldSale
{
    public int Id { get; set; }
    public string SnapshotJson { get; set; } = "";
    public DateTime HeldAtUtc { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = "";
    public string TerminalCode { get; set; } = "";
    /// <summary>
    /// ItemCount and Total are stored as columns next to the JSON, so they can be read without
    /// parsing the snapshot.
    /// </summary>
    public int ItemCount { get; set; }
    public decimal Total { get; set; }
    public string? ShareholderNo { get; set; }
}
