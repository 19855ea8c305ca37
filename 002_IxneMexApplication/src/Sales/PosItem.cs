/*
 * Models the till's view of a product or variant, whose display name falls back to the other
 * language, plus a code lookup outcome carrying quantity and unit factor.
 */
using IxneMex.Domain.Catalog;

namespace IxneMex.Application.Sales;

/// <summary>The sellable unit as the POS sees it — a product or one of its variants, with everything a tile needs.</summary>
public sealed record PosItem(
    int ProductId, int? VariantId,
    string NameAr, string NameEn, string Sku, string UnitCode, bool AllowsDecimal,
    decimal Price, decimal TaxPercent, bool TaxInclusive,
    TrackingType Tracking, bool IsWeighed, int? Plu,
    int? CategoryId, string? CategoryColor,
    bool HasVariants, string? VariantText, bool HasImage, bool HasBarcode)
{
    public string Name(bool arabic)
    {
        // Prefers the chosen language but falls back when it is blank; a non-empty VariantText is
        // appended after a dash. For example, with Arabic chosen, an empty NameAr, NameEn "Tea"
        // and VariantText "Large", the result is "Tea — Large".
        var n = arabic ? (NameAr.Length > 0 ? NameAr : NameEn) : (NameEn.Length > 0 ? NameEn : NameAr);
        return n + (VariantText is { Length: > 0 } v ? " — " + v : "");
    }
}

public sealed record LookupResult(LookupStatus Status, PosItem? Item = null, string? Code = null,
    string? UnitCode = null, decimal Factor = 1m, decimal UnitPrice = 0m, decimal? Qty = null)
{
    /// <summary>
    /// One shared instance for every miss, carrying the defaults Factor 1 and UnitPrice 0 with no
    /// item.
    /// </summary>
    public static readonly LookupResult NotFound = new(LookupStatus.NotFound);
}
