/*
 * Immutable records that carry expense category and expense data to the screens by value, keeping
 * dates, amounts and statuses as typed values rather than text.
 */
using IxneMex.Domain.Expenses;
using IxneMex.Domain.Purchasing;

namespace IxneMex.Application.Expenses;

// Projections the expense screens read — plain values, never entities.
public sealed record ExpenseCategoryRow(int Id, string NameAr, string NameEn, bool IsActive, bool IsSystem, int Count);

public sealed record ExpenseRow(
    int Id,
    string Number,
    DateOnly SpentOn,
    int CategoryId,
    string CategoryAr,
    string CategoryEn,
    decimal Amount,
    SupplierPaymentMethod Method,
    string Reference,
    string Payee,
    string EmployeeName,
    string Notes,
    ExpenseStatus Status,
    string CreatedBy,
    DateTime CreatedAtUtc,
    string CancelledBy,
    string CancelReason,
    string AttachmentName);

/// <summary>
/// Pairs a file name with its raw contents as a byte array.
/// </summary>
public sealed record ExpenseFile(string FileName, byte[] Data);
