/*
 * Records money spent outside purchasing. An Expense refers to its category by id and takes its
 * payment method from the purchasing SupplierPaymentMethod enum, which is why that namespace is
 * imported. A file can be stored separately as an ExpenseAttachment keyed by ExpenseId, and the
 * Cancel fields record who cancelled the expense, when and why.
 */
using IxneMex.Domain.Purchasing;

namespace IxneMex.Domain.Expenses;

public class ExpenseCategory
{
    public int Id { get; set; }
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public bool IsSystem { get; set; }
}

/// <summary>
/// Finalized is member 0, so an Expense whose status is never set counts as finalized.
/// </summary>
public enum ExpenseStatus { Finalized, Cancelled }

public class Expense
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public DateOnly SpentOn { get; set; }
    public int CategoryId { get; set; }
    public decimal Amount { get; set; }
    public SupplierPaymentMethod Method { get; set; }
    public string? Reference { get; set; }
    public string? Payee { get; set; }
    public string? Notes { get; set; }
    public string? AttachmentName { get; set; }
    public int? EmployeeId { get; set; }
    public string? EmployeeName { get; set; }
    public ExpenseStatus Status { get; set; }
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public string? CancelledBy { get; set; }
    public DateTime? CancelledAtUtc { get; set; }
    public string? CancelReason { get; set; }
}

public class ExpenseAttachment
{
    public int Id { get; set; }
    public int ExpenseId { get; set; }
    public string FileName { get; set; } = "";
    public byte[] Data { get; set; } = [];
}
