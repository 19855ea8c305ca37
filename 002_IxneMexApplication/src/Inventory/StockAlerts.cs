namespace IxneMex.Application.Inventory;

/// <summary>Counts of stock running low, expiring soon, or expired, plus total stock value.</summary>
public sealed record StockAlerts(int LowStock, int ExpiringSoon, int Expired, decimal StockValue);
