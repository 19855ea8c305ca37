namespace IxneMex.Application.Inventory;

/// <summary>One row of inventory valuation — by category.</summary>
public sealed record ValuationRow(string CategoryAr, string CategoryEn, decimal Quantity, decimal Value);
