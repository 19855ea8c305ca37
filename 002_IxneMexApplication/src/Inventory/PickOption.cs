namespace IxneMex.Application.Inventory;

/// <summary>A picker entry for adjustments/transfers: an item with on-hand quantity.</summary>
public sealed record PickOption(int Id, string Text, decimal OnHand);
