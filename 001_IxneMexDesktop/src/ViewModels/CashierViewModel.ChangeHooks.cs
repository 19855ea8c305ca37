/*
 * Holds the cashier screen's only change hooks, which react to
 * typed text: change hooks rerun the product or customer search only while that panel is shown,
 * and copy the shareholder number onto the cart.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using IxneMex.Application.Sales;

namespace IxneMex.Desktop.ViewModels;

/// <summary>Orchestrates the cashier screen: scan/search, the live cart, payment (cash / card), customers,
/// invoice discount, returns, held sales, close-of-day and printing.</summary>
public sealed partial class CashierViewModel : ObservableObject
{
    partial void OnCustomerSearchChanged(string value)
    {
        if (Panel == CashierPanel.Customer)
        {
            // The customer search is started without being awaited, so this hook returns at once.
            SearchCustomersAsync();
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        // Typing while another panel is open leaves the earlier results as they were.
        if (Panel != CashierPanel.Search) return;
        // Results are rebuilt from scratch on each change, capped at 40 catalogue matches.
        SearchResults.Clear();
        foreach (var item in _catalog.Search(value, 40))
        {
            SearchResults.Add(new ResultRow(item, Name(item), item.Sku, M(item.Price)));
        }
    }

    partial void OnShareholderNoChanged(string value)
    {
        // Whitespace-only input stores null, so "  12 " is kept as "12".
        _cart.ShareholderNo = value.Trim().Length > 0 ? value.Trim() : null;
    }
}
