using IxneMex.Domain.Sales;

namespace IxneMex.Application.Sales;

/// <summary>Return-ledger row for the searchable list read.</summary>
public sealed record ReturnRow(
    Guid Id,
    string Number,
    ReturnKind Kind,
    string? SaleNumber,
    DateTime AtUtc,
    string? CashierName,
    string? ApprovedByName,
    decimal Total,
    PaymentMethod RefundMethod,
    bool CreditUsed);
