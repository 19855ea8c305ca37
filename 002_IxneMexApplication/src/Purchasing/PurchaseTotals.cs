/*
 * Two positional records carry computed purchase amounts, one for the whole invoice and one per
 * row, with value-based equality.
 */

namespace IxneMex.Application.Purchasing;

public sealed record PurchaseTotals(decimal Subtotal, decimal LineDiscounts, decimal InvoiceDiscount, decimal Tax, decimal Total);

public sealed record PurchaseDetails(PurchaseRow Row, PurchaseInput Input, decimal Subtotal, decimal LineDiscounts, decimal Tax);
