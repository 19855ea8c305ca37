/*
 * A bindable row the bill grid can lay out without formatting anything itself. The constructor
 * only keeps the domain line and blanks the text fields. Index, the text values and the two flags
 * are filled in from outside. Each [ObservableProperty] field produces a public property that
 * raises change notification, so the grid updates one cell when a value is set, without rebuilding
 * the row.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using IxneMex.Application.Sales;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// One row of the bill.
///
/// This is NOT the domain <c>CartLine</c>. That one owns the quantity and
/// the price and therefore owns every money decision; this one exists only so
/// that the strings the bill shows are already formatted the first time the
/// line is laid out, instead of being recomputed inside the grid’s
/// measure pass. A CartLine is exposed as the read-only property <see cref="Line"/>
/// so a click can tell the ViewModel which real line to change.
/// </summary>
public sealed partial class CartLineItem : ObservableObject
{
    public CartLineItem(CartLine line)
    {
        Line = line;
        // The text fields start empty rather than null, so a bound cell shows blank until the row
        // is filled.
        _name = ""; _detail = ""; _qty = ""; _price = ""; _discount = ""; _total = "";
    }

    /// <summary>
    /// The real domain line, exposed so the view can hand it back to the ViewModel
    /// when a cell is clicked — the bill still never decides anything, it only
    /// forwards.
    /// </summary>
    public CartLine Line { get; }

    /// <summary>1-based, not 0: it is what the cashier is talking about.</summary>
    [ObservableProperty] private int _index;
    [ObservableProperty] private string _name;
    [ObservableProperty] private string _detail;
    [ObservableProperty] private string _qty;
    [ObservableProperty] private string _price;
    [ObservableProperty] private string _discount;
    [ObservableProperty] private string _total;

    /// <summary>
    /// These two flags are separate from the text, so the view can bind styling to them without
    /// reading the formatted strings.
    /// </summary>
    [ObservableProperty] private bool _priceChanged;
    [ObservableProperty] private bool _hasDiscount;
}
