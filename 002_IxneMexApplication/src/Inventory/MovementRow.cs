namespace IxneMex.Application.Inventory;

using IxneMex.Domain.Inventory;

/// <summary>One row of stock-ledger report.</summary>
public sealed record MovementRow(
    long Id, DateTime AtUtc, string NameAr, string NameEn, string Sku, string VariantText,
    string? BatchNo, string? Serial, decimal Qty, MovementType Type, decimal UnitCost,
    string? Reason, string? DocumentRef, string? UserName);
