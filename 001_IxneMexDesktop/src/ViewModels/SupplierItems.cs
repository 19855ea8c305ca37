/*
 * Pairs supplier and statement rows with preformatted display strings, each column already text.
 */
using IxneMex.Application.Purchasing;

namespace IxneMex.Desktop.ViewModels;

public sealed record SupplierItem(SupplierRow Row, string Balance, string Last, string Status);

public sealed record StatementItem(string Date, string Kind, string Reference, string Detail, string Debit, string Credit, string Balance);
