/*
 * Immutable display rows that pair each stored expense or category record with the text shown for
 * it.
 */
using IxneMex.Application.Expenses;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// Record equality compares the stored row and every display field together.
/// </summary>
public sealed record ExpenseItem(
    ExpenseRow Row,
    string Date,
    string Category,
    string Method,
    string Amount,
    string Status,
    bool IsCancelled);

public sealed record ExpenseCategoryItem(ExpenseCategoryRow Row, string Name, string Status);
