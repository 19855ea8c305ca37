namespace IxneMex.Application.Catalog
{
    /// <summary>A screen's filter request — owned by the application's query layer.</summary>
    public sealed record ProductQuery(
        string?  Text       = null,
        int?     CategoryId = null,
        bool     ActiveOnly = false,
        bool     LowStockOnly = false,
        int      Take       = 300);
}
