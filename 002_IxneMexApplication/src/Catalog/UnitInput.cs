namespace IxneMex.Application.Catalog;

/// <summary>One row of the editable units list.</summary>
public sealed record UnitInput(int? Id, string Code, string NameAr, string NameEn, bool AllowsDecimal);
