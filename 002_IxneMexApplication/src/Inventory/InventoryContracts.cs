using IxneMex.Domain.Inventory;

namespace IxneMex.Application.Inventory;

/// <summary>One stock row — a product, optionally an exact variant+batch bucket.</summary>
public sealed record StockRow(
    int            ProductId,
    string         NameAr,
    string         NameEn,
    string?        Sku,
    string?        VariantText,
    int?           BatchId,
    string?        BatchNo,
    DateOnly?      Expiry,
    decimal        OnHand,
    string         UnitCode,
    decimal        Cost,
    decimal        MinStock,
    bool           IsExpired,
    bool           ExpiresSoon)
{
    /// <summary>Cost × on-hand for this bucket.</summary>
    public decimal Value => decimal.Round(OnHand * Cost, 3);
}

/// <summary>A request to post a stock movement for a product.</summary>
public sealed record AdjustRequest(
    int            ProductId,
    int?           VariantId,
    MovementType   Type,
    decimal        Qty,
    string         Reason,
    decimal?       UnitCost      = null,
    string?        BatchNo       = null,
    DateOnly?      ProductionDate= null,
    DateOnly?      ExpiryDate    = null,
    int?           BatchId       = null,
    IReadOnlyList<string>? Serials = null);

/// <summary>Filters for the stock page.</summary>
public sealed record StockQuery(
    string? Text            = null,
    int?    CategoryId      = null,
    bool    LowOnly         = false,
    int?    ExpiringWithinDays = null,
    bool    InStockOnly     = false,
    int     Take            = 500);
