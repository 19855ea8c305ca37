/*
 * Immutable record wrapping a CustomerRow with title and detail strings; equality uses the row's
 * own Equals.
 */
namespace IxneMex.Desktop.ViewModels;

public sealed record CustomerItem(IxneMex.Application.Sales.CustomerRow Row, string Title, string Detail);
