/*
 * Immutable picklist entries that pair a catalog row with its display strings.
 */
using IxneMex.Application.Catalog;

namespace IxneMex.Desktop.ViewModels;

public sealed record UnitItem(UnitRow Row, string Text, string Kind);
public sealed record TaxItem(TaxRow Row, string Text, string Percent, string Kind);
