/*
 * Wraps held carts and returnable sale lines for display, giving each returnable line text fields
 * the cashier fills in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using IxneMex.Application.Sales;
using System.Windows;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Printing;

namespace IxneMex.Desktop.ViewModels;

/// <summary>A held cart as shown in the list.</summary>
public sealed record HeldItem(HeldRow Row, string Title, string Detail, string Total);

/// <summary>One sale line in a return, with the quantity the cashier wants back.</summary>
public sealed partial class ReturnLineItem(ReturnableLine line, string name) : ObservableObject
{
    public ReturnableLine Line { get; } = line;
    public string Name { get; } = name;
    public string Sold => Num.Qty(Line.SoldQty) + " " + Line.UnitCode;
    public string Remaining => Num.Qty(Line.Remaining);
    public string UnitRefund => Num.Money(Line.UnitRefund);
    /// <summary>
    /// Any line with zero or less remaining counts as fully returned.
    /// </summary>
    public bool CanReturn => Line.Remaining > 0;

    [ObservableProperty] private string _qty = "";
    /// <summary>
    /// Each new line starts on the first ReturnCondition, Good.
    /// </summary>
    [ObservableProperty] private string _condition = nameof(Domain.Sales.ReturnCondition.Good);
    [ObservableProperty] private string _reason = "";
}
