/*
 * Holds the bindable state of the till's checkout screen: cash-up and customer errors, quantity
 * entry, header bar, cart totals, the active panel and terminal status. Each partial property
 * marked with ObservableProperty gets its backing field and change notification from the
 * CommunityToolkit.Mvvm source generator, so bound WPF controls refresh whenever a value is
 * assigned. The class contains no logic, so other code must set and keep related values in step.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class CashierViewModel : ObservableObject
{
    [ObservableProperty] public partial string? CustomerError { get; set; }
    /// <summary>
    /// Counted cash is kept as the raw typed text, starting empty; nothing here parses or validates
    /// it.
    /// </summary>
    [ObservableProperty] public partial string CountedCash { get; set; } = "";
    [ObservableProperty] public partial string? CloseError { get; set; }
    /// <summary>
    /// Shows a dash until expected cash is assigned.
    /// </summary>
    [ObservableProperty] public partial string ExpectedCashText { get; set; } = "—";
    [ObservableProperty] public partial CartLineItem? SelectedLine { get; set; }

    // Quantity entry (numpad + Multiplier key).
    [ObservableProperty] public partial string Entry { get; set; } = "";
    /// <summary>
    /// The display text and the nullable numeric Multiplier below are separate properties, so
    /// setting one does not update the other.
    /// </summary>
    [ObservableProperty] public partial string MultiplierText { get; set; } = "";
    /// <summary>
    /// Starts null.
    /// </summary>
    [ObservableProperty] public partial decimal? Multiplier { get; set; }

    // The header/action bar and the cart's footer totals.
    [ObservableProperty] public partial BarState BarState { get; set; } = new("ready");
    [ObservableProperty] public partial string BarTitle { get; set; } = "";
    [ObservableProperty] public partial string BarDetail { get; set; } = "";
    [ObservableProperty] public partial string BarAmount { get; set; } = "";
    /// <summary>
    /// These totals start as fixed strings with the rupee sign written in, so changing
    /// CurrencySymbol does not alter them.
    /// </summary>
    [ObservableProperty] public partial string Total { get; set; } = "₹ 0.00";
    [ObservableProperty] public partial string Subtotal { get; set; } = "₹ 0.00";
    [ObservableProperty] public partial string Discounts { get; set; } = "₹ 0.00";
    [ObservableProperty] public partial string Tax { get; set; } = "₹ 0.00";
    [ObservableProperty] public partial string Savings { get; set; } = "₹ 0.00";
    [ObservableProperty] public partial string CountText { get; set; } = "0 items";
    /// <summary>
    /// The savings flag starts false and the tax flag starts true.
    /// </summary>
    [ObservableProperty] public partial bool HasSavings { get; set; }
    [ObservableProperty] public partial bool HasTax { get; set; } = true;

    // The working panel — cart, or another panel screen.
    [ObservableProperty] public partial CashierPanel Panel { get; set; } = CashierPanel.Cart;
    // Search text bound to the panel header's search box.
    [ObservableProperty] public partial string SearchText { get; set; } = "";
    [ObservableProperty] public partial string PanelTitle { get; set; } = "";
    [ObservableProperty] public partial string ApprovalUser { get; set; } = "";
    [ObservableProperty] public partial string? ApprovalError { get; set; }
    [ObservableProperty] public partial string ShareholderNo { get; set; }
    [ObservableProperty] public partial bool ShowShareholder { get; set; } = true;
    [ObservableProperty] public partial string StoreName { get; set; } = "";
    [ObservableProperty] public partial string CashierName { get; set; } = "";
    [ObservableProperty] public partial string TerminalText { get; set; } = "";
    [ObservableProperty] public partial string Clock { get; set; } = "";
    [ObservableProperty] public partial string CurrencySymbol { get; set; } = "₹";
    [ObservableProperty] public partial string CatalogText { get; set; } = "";
    /// <summary>
    /// Both status flags start false until assigned.
    /// </summary>
    [ObservableProperty] public partial bool IsReady { get; set; }
    [ObservableProperty] public partial bool IsOffline { get; set; }
    [ObservableProperty] public partial string OfflineText { get; set; } = "";
    [ObservableProperty] public partial string ReturnNumber { get; set; } = "";
}
