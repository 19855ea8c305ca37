/*
 * Immutable records carry supplier data between the purchasing logic and its callers: a read-only
 * row whose balance is derived from its totals, and two inputs for saving a supplier or a payment.
 * The imported namespace provides the payment method type.
 */
using IxneMex.Domain.Purchasing;

namespace IxneMex.Application.Purchasing;

/// <summary>One supplier row with its purchase/payment totals (outstanding balance = Purchased − Paid).</summary>
public sealed record SupplierRow(
    int Id,
    string Name,
    string? ContactPerson,
    string? Phone,
    string? Email,
    string? Address,
    string? TaxNo,
    int PaymentTermsDays,
    string? Notes,
    bool IsActive,
    decimal Purchased,
    decimal Paid,
    DateOnly? LastPurchase)
{
    /// <summary>
    /// Computed on each read and never stored, so it cannot drift from the totals. For example,
    /// Purchased 1200 and Paid 450 give 750, and paying more than was purchased gives a negative
    /// value.
    /// </summary>
    public decimal Balance => Purchased - Paid;
}

/// <summary>Editable fields of a supplier. <paramref name="Id"/> is <c>null</c> when creating a new one.</summary>
public sealed record SupplierInput(
    int? Id,
    string Name,
    string? ContactPerson,
    string? Phone,
    string? Email,
    string? Address,
    string? TaxNo,
    int PaymentTermsDays,
    string? Notes,
    bool IsActive);

/// <summary>A payment recorded against a supplier (reduces its outstanding balance).</summary>
public sealed record SupplierPaymentInput(
    int SupplierId,
    DateOnly PaidOn,
    decimal Amount,
    SupplierPaymentMethod Method,
    string? Reference,
    string? Notes);
