namespace IxneMex.Application.Expenses;

/// <summary>Payload for recording an expense.</summary>
public sealed record ExpenseInput(
    DateOnly SpentOn,
    int CategoryId,
    decimal Amount,
    Domain.Purchasing.SupplierPaymentMethod Method,
    string? Reference,
    string? Payee,
    int? EmployeeId,
    string? Notes,
    // Optional receipt attachment
    ExpenseFile? Attachment);
