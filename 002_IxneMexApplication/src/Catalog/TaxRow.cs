namespace IxneMex.Application.Catalog;

/// <summary>One applicable tax rate.</summary>
public sealed record TaxRow(
    int Id,
    string NameAr,
    string? NameEn,
    decimal Percent,
    bool IsInclusive,
    bool IsActive);
