namespace IxneMex.Application.Catalog
{
    /// <summary>An alternate scan code as the product form edits it: the code, the
    /// unit it sells in, and the conversion <see cref="Factor"/> onto the parent —
    /// "a carton of 12" is Factor 12. <see cref="Price"/> overrides the parent price
    /// for that unit; null inherits.</summary>
    public sealed record BarcodeInput(
        string   Code,
        string?  VariantSku,
        int      UnitId,
        decimal  Factor,
        decimal? Price);
}
