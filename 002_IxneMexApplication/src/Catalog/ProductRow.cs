using IxneMex.Domain.Catalog;

namespace IxneMex.Application.Catalog
{
    /// <summary>One row of the products screen — a projection, not the entity.
    /// The UI gets exactly what the grid needs and nothing else; it can never
    /// navigate into the domain model, because there is no path back to it.</summary>
    public sealed record ProductRow(
        int          Id,
        string       NameAr,
        string       NameEn,
        string?      Sku,
        string?      CategoryAr,
        string?      CategoryEn,
        string?      CategoryColor,
        string       UnitCode,
        decimal      Price,
        decimal      Cost,
        decimal      OnHand,
        decimal      MinStock,
        bool         IsActive,
        TrackingType Tracking,
        bool         IsWeighed,
        int          VariantCount,
        bool         TrackStock)
    {
        /// <summary>Below the reorder point. False when MinStock is 0 — "not tracked".</summary>
        public bool IsLow => TrackStock && MinStock > 0 && OnHand <= MinStock;
    }
}
