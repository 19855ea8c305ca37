/*
 * Tracks stock. StockMovement rows log every signed change, and StockBalance holds the quantity on
 * hand for each product, variant and batch. Batch and SerialNumber identify tracked goods that
 * movements, balances and count lines can name by id. A StockCount holds lines with the expected
 * quantity, the counted quantity and the posted difference.
 */
namespace IxneMex.Domain.Inventory;

public class Batch
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public int? VariantId { get; set; }
    public string BatchNo { get; set; } = "";
    public DateOnly? ProductionDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>
/// InStock is member 0, so it is the status of a serial that has never been set.
/// </summary>
public enum SerialStatus { InStock, Sold, Returned, Consumed, Defective, Damaged }

public class SerialNumber
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public int? VariantId { get; set; }
    public string Serial { get; set; } = "";
    public SerialStatus Status { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

public enum MovementType
{
    /// <summary>
    /// The values are implicit (OpeningIn = 0, DamagedBack = 1, …), so each member's number depends
    /// on its place in this list.
    /// </summary>
    OpeningIn, DamagedBack, Damaged, ConsumedInternally, WriteOff, Audit, Count, Purchase, Sale, Return, Damage
}

/// <summary>One signed change of stock; the ledger of every in and out.</summary>
public class StockMovement
{
    public long Id { get; set; }
    public DateTime AtUtc { get; set; }
    public int ProductId { get; set; }
    public int? VariantId { get; set; }
    public int? BatchId { get; set; }
    public int? SerialId { get; set; }
    /// <summary>
    /// A positive Qty adds stock and a negative Qty removes it.
    /// </summary>
    public decimal Qty { get; set; }
    public MovementType Type { get; set; }
    public decimal UnitCost { get; set; }
    public string? Reason { get; set; }
    public string? DocumentRef { get; set; }
    public int? UserId { get; set; }
    public string UserName { get; set; } = "";
    public string? TerminalCode { get; set; }
}

/// <summary>Stock on hand, one row per product, variant and batch.</summary>
public class StockBalance
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public int? VariantId { get; set; }
    public int? BatchId { get; set; }
    public decimal OnHand { get; set; }
}

/// <summary>
/// Draft is member 0, so a new count starts as a draft.
/// </summary>
public enum CountStatus { Draft, Posted, Cancelled }

public class StockCount
{
    public int Id { get; set; }
    public string Number { get; set; } = "";
    public CountStatus Status { get; set; }
    public int? CategoryId { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string CreatedBy { get; set; } = "";
    public DateTime? ClosedAtUtc { get; set; }
    public string? ClosedBy { get; set; }
    public List<StockCountLine> Lines { get; set; } = [];
}

public class StockCountLine
{
    public int Id { get; set; }
    public int CountId { get; set; }
    public int ProductId { get; set; }
    public int? VariantId { get; set; }
    public int? BatchId { get; set; }
    public decimal Expected { get; set; }
    /// <summary>
    /// Counted is nullable so that a line not yet counted can be told apart from one counted as
    /// zero.
    /// </summary>
    public decimal? Counted { get; set; }
    public decimal? PostedDifference { get; set; }
}
