/*
 * Models buying from suppliers. A PurchaseInvoice holds its lines, its totals and a status. A
 * SupplierPayment records money paid to a supplier by one of the SupplierPaymentMethod values.
 * Each line stores quantity, unit cost, discount and tax percent next to its Net and Tax, plus
 * batch, date and serial details, and the invoice carries the Subtotal, discounts, Tax and Total.
 */
namespace IxneMex.Domain.Purchasing;

public class Supplier
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNo { get; set; }
    public int PaymentTermsDays { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>
/// Draft is member 0, so a new invoice starts as a draft.
/// </summary>
public enum PurchaseStatus { Draft, Received, Cancelled }

/// <summary>
/// Expense.Method uses this enum as well, so its members serve both supplier payments and expenses.
/// </summary>
public enum SupplierPaymentMethod { Cash, BankTransfer, Cheque, Card }

public class PurchaseInvoice
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public int SupplierId { get; set; }
    public string? SupplierInvoiceNo { get; set; }
    public DateOnly InvoiceDate { get; set; }
    public DateOnly? DueDate { get; set; }
    public PurchaseStatus Status { get; set; }
    public decimal Subtotal { get; set; }
    public decimal LineDiscounts { get; set; }
    public decimal InvoiceDiscount { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public string? Notes { get; set; }
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? ReceivedAtUtc { get; set; }
    public string? ReceivedBy { get; set; }
    /// <summary>Concurrency token (rowversion): a draft saved by two screens at once fails the second save.</summary>
    public byte[] RowVersion { get; set; } = [];
    public List<PurchaseLine> Lines { get; set; } = [];
}

public class PurchaseLine
{
    public int Id { get; set; }
    public int PurchaseInvoiceId { get; set; }
    public int LineNo { get; set; }
    public int ProductId { get; set; }
    public int? VariantId { get; set; }
    public decimal Qty { get; set; }
    public decimal UnitCost { get; set; }
    public decimal Discount { get; set; }
    public decimal TaxPercent { get; set; }
    public decimal Net { get; set; }
    public decimal Tax { get; set; }
    /// <summary>
    /// The batch number, the dates and the serials are kept as plain values on the line, not as ids
    /// of Batch or SerialNumber rows.
    /// </summary>
    public string? BatchNo { get; set; }
    public DateOnly? ProductionDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public string? Serials { get; set; }
    public decimal LandedUnitCost { get; set; }
}

public class SupplierPayment
{
    public int Id { get; set; }
    public int SupplierId { get; set; }
    public DateOnly PaidOn { get; set; }
    public decimal Amount { get; set; }
    public SupplierPaymentMethod Method { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
}
