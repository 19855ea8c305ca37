namespace IxneMex.Application.Inventory;

/// <summary>One row of inventory valuation — by product.</summary>
public sealed record ValuationRow(string NameAr, string NameEn, decimal Quantity, decimal Value);
