/*
 * Immutable input records for a supplier invoice: a header holding a list of item lines.
 */
namespace IxneMex.Application.Purchasing;

/// <summary>
/// Batch, dates and serials default to null, so callers may omit them.
/// </summary>
public sealed record PurchaseLineInput(
    int ProductId,
    int? VariantId,
    decimal Qty,
    decimal UnitCost,
    decimal Discount,
    decimal TaxPercent,
    string? BatchNo = null,
    DateOnly? ProductionDate = null,
    DateOnly? ExpiryDate = null,
    IReadOnlyList<string>? Serials = null);

/// <summary>
/// Header-level InvoiceDiscount sits apart from each line's Discount.
/// </summary>
public sealed record PurchaseInput(
    int? Id,
    int SupplierId,
    string? SupplierInvoiceNo,
    DateOnly InvoiceDate,
    DateOnly? DueDate,
    decimal InvoiceDiscount,
    string? Notes,
    IReadOnlyList<PurchaseLineInput> Lines);
