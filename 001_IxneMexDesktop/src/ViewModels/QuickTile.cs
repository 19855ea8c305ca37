using IxneMex.Application.Sales;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// One tile on the shortcut grid.
/// </summary>
public sealed record QuickTile(PosItem Item, string Name, string Price, string Color, byte[]? Image);
