/*
 * Immutable, preformatted display rows for the inventory screen; stock and count rows also keep
 * their source application row.
 */
using IxneMex.Application.Inventory;

namespace IxneMex.Desktop.ViewModels;

public sealed record StockItem(
    StockRow Row, string Name, string Variant, string Batch, string Expiry,
    string OnHand, string Value, string State, int StateLevel);

/// <summary>
/// Unlike the other two records, movements carry no source row; direction comes from the IsIn flag.
/// </summary>
public sealed record MovementItem(
    string Time, string Name, string Detail, string Qty, bool IsIn,
    string Type, string Reason, string User);

public sealed record CountItem(
    CountRow Row, string Created, string Category, string Status, string Progress);
