/*
 * Category rows add Depth and ProductCount to the editable category fields, which the input shape
 * lacks, and English names are optional on input.
 */
namespace IxneMex.Application.Catalog;

public sealed record CategoryRow(int Id, int? ParentId, string NameAr, string NameEn, string? Color, int SortOrder, bool IsActive, int Depth, int ProductCount);
public sealed record CategoryInput(int? Id, int? ParentId, string NameAr, string? NameEn, string? Color, int SortOrder, bool IsActive);

public sealed record UnitRow(int Id, string Code, string NameAr, string? NameEn, bool AllowsDecimal, bool IsSystem);
