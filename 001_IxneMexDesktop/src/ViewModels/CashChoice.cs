/*
 * Immutable record pairing a decimal cash amount with its text; two choices with equal fields are
 * equal.
 */
namespace IxneMex.Desktop.ViewModels;

public sealed record CashChoice(decimal Amount, string Text);
