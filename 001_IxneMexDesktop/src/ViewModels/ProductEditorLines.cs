/*
 * Row types for product editing. VariantLine is an editable, bindable variant whose Text is built
 * from size, colour and model. BarcodeLine is an immutable extra-barcode row that carries the
 * parsed unit, factor and price alongside their display text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Inventory;
using IxneMex.Application.Reports;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>Düzenlenen renk/beden/model çizgisi.</summary>
public sealed partial class VariantLine : ObservableObject
{
    public int? Id { get; init; }
    public string Text => InventoryService.VariantText(Size, Color, Model);
    [ObservableProperty] private string _size = "";
    [ObservableProperty] private string _color = "";
    [ObservableProperty] private string _model = "";
    [ObservableProperty] private string _sku = "";
    /// <summary>
    /// Kept as raw text so the user can type freely, and it is not parsed in this class.
    /// </summary>
    [ObservableProperty] private string _price = "";
    [ObservableProperty] private bool _isActive = true;
}

/// <summary>Ek barkod satırı — birim+faktör+fiyat.</summary>
public sealed record BarcodeLine(
    string Code, string VariantSku, int UnitId, decimal Factor, decimal? Price,
    string UnitText, string FactorText, string PriceText);
