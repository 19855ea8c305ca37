namespace IxneMex.Application.Catalog
{
    /// <summary>A colour/size row as the product form edits it. <see cref="Id"/> is
    /// null for a row added in the form that is not yet saved — the service treats
    /// that as an insert and everything else as an id-addressed update.</summary>
    public sealed record VariantInput(
        int?    Id,
        string? Size,
        string? Color,
        string? Model,
        string? Sku,
        decimal? Price,
        bool     IsActive);
}
