/*
 * Immutable summary of one supplier invoice for listings, flattening supplier name, status, line
 * count, total and receiving details into plain values.
 */
namespace IxneMex.Application.Purchasing;

using IxneMex.Domain.Purchasing;

/// <summary>
/// Lines holds a count, not line items; ReceivedAtUtc may be null.
/// </summary>
public sealed record PurchaseRow(
    int Id,
    string Number,
    int SupplierId,
    string SupplierName,
    string SupplierInvoiceNo,
    DateOnly InvoiceDate,
    DateOnly? DueDate,
    PurchaseStatus Status,
    int Lines,
    decimal Total,
    string CreatedBy,
    DateTime? ReceivedAtUtc,
    string ReceivedBy);
