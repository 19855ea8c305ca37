/*
 * Two immutable records carry a supplier statement: a header with supplier, date range, opening
 * and closing amounts, and a list of rows, each with debit, credit, balance and optional payment
 * method.
 */
using IxneMex.Domain.Purchasing;

namespace IxneMex.Application.Purchasing;

/// <summary>
/// Read model for the accounts-payable statement: one supplier's account
/// over a date range — an opening balance, every movement, and the running
/// balance after each one.
/// </summary>
public sealed record StatementRow(
    DateOnly Date,
    StatementKind Kind,
    string Reference,
    string Detail,
    decimal Debit,
    decimal Credit,
    decimal Balance,
    SupplierPaymentMethod? Method = null);

/// <summary>
/// Opening and Closing are stored as given; this record does not check them against the rows.
/// </summary>
public sealed record SupplierStatement(
    SupplierRow Supplier,
    DateOnly From,
    DateOnly To,
    decimal Opening,
    IReadOnlyList<StatementRow> Rows,
    decimal Closing);
