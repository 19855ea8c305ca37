/*
 * Immutable payment record with method, decimal amount, reference and two strings; records compare
 * all fields by value.
 */
namespace IxneMex.Desktop.ViewModels;

public sealed record PaymentItem(IxneMex.Domain.Sales.PaymentMethod Method, decimal Amount, string Reference, string Text, string AmountText);
