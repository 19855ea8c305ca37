namespace IxneMex.Application.Catalog;

/// <summary>One row of the editable taxes list.</summary>
public sealed record TaxInput(
    int? Id,
    string NameAr,
    string? NameEn,
    decimal Percent,
    bool IsInclusive,
    bool IsActive);
