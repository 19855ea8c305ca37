/*
 * Holds a purchase line's input together with its display texts for listing.
 */
using IxneMex.Application.Purchasing;

namespace IxneMex.Desktop.ViewModels;

public sealed record PurchaseLineItem (PurchaseLineInput Input, string Name, string Sku, string Detail, string Qty, string Cost, string Discount, string Total);
