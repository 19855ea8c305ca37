/*
 * Declares two immutable positional records with no behavior: one summarizes a count session, the
 * other describes one count line.
 */
namespace IxneMex.Application.Inventory;

using IxneMex.Domain.Inventory;

public sealed record CountRow(
    int Id,
    string Number,
    CountStatus Status,
    string CategoryAr,
    string CategoryEn,
    string? Note,
    DateTime CreatedAtUtc,
    string CreatedBy,
    DateTime? ClosedAtUtc,
    int Lines,
    int Counted);

/// <summary>
/// Counted and PostedDifference may be null, so consumers must handle lines lacking either value.
/// </summary>
public sealed record CountLineRow(
    int Id,
    string NameAr,
    string NameEn,
    string Sku,
    string VariantText,
    string? BatchNo,
    decimal Expected,
    decimal? Counted,
    decimal? PostedDifference,
    bool AllowsDecimal);
