using CommunityToolkit.Mvvm.ComponentModel;
using IxneMex.Application.Sales;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// One row of the catalog list. The price is already formatted, so the list
/// does not re-derive it in a binding.
/// </summary>
public sealed record ResultRow(PosItem Item, string Name, string Sku, string Price);
