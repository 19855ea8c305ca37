/*
 * Models the in-memory sale. A cart line's identity, code, unit, factor and list price are fixed
 * at construction. Quantity, price and discount stay writable inside the assembly, and the total
 * fields are filled in later by the pricing code. Records carry the cart-wide totals and a
 * snapshot of a held cart.
 */
namespace IxneMex.Application.Sales;

/// <summary>One line of the in-memory cart. The totals are filled by Cart's Recalculate.</summary>
public sealed class CartLine
{
    /// <summary>
    /// A fresh identifier per instance keeps two lines for the same item apart.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    internal CartLine(PosItem item, string code, string unitCode, decimal factor,
        decimal unitPrice, decimal qty, string? serial, bool fromScale)
    {
        Item = item;
        Code = code;
        UnitCode = unitCode;
        Factor = factor;
        UnitPrice = unitPrice;
        // ListPrice never changes afterwards, so any later UnitPrice edit makes PriceChanged true.
        ListPrice = unitPrice;     // as entered, for diff display
        Qty = qty;
        Serial = serial;
        FromScale = fromScale;
    }

    public PosItem Item { get; }
    /// <summary>Code sold.</summary>
    public string Code { get; }
    public string UnitCode { get; }
    public decimal Factor { get; }
    public decimal Qty { get; internal set; }
    public decimal UnitPrice { get; internal set; }
    public decimal ListPrice { get; }
    public decimal Discount { get; internal set; }
    public string? Serial { get; }
    public bool FromScale { get; }

    // ---- totals, filled by Cart.Recalculate ----
    /// <summary>Qty × UnitPrice before any discount.</summary>
    public decimal Gross { get; internal set; }
    /// <summary>This line's share of the invoice-level discount.</summary>
    public decimal InvoiceDiscountShare { get; internal set; }
    /// <summary>Gross − line discount − share.</summary>
    public decimal Net { get; internal set; }
    public decimal Tax { get; internal set; }
    public decimal Total { get; internal set; }

    /// <summary>
    /// Fractional quantities are allowed only when the item permits decimals and the factor is
    /// exactly 1; a factor of 12 forces whole quantities.
    /// </summary>
    public bool AllowsDecimalQty => Item.AllowsDecimal && Factor == 1m;
    public bool PriceChanged => UnitPrice != ListPrice;
    /// <summary>Discount as % of gross.</summary>
    public decimal DiscountPercent => Gross == 0 ? 0 : Math.Round(Discount / Gross * 100m, 2);
}

/// <summary>Totals of the cart.</summary>
public sealed record CartTotals(int Lines, decimal Items, decimal Subtotal, decimal LineDiscounts,
    decimal InvoiceDiscount, decimal Tax, decimal TaxIncluded, decimal Total)
{
    /// <summary>
    /// Savings adds line discounts to the invoice discount, e.g. 5 + 10 gives 15.
    /// </summary>
    public decimal Savings => LineDiscounts + InvoiceDiscount;
}

/// <summary>Snapshot of the pending (on-hold) cart.</summary>
public sealed record CartSnapshot(IReadOnlyList<CartSnapshotLine> Lines, decimal InvoiceDiscount,
    string ShareholderNo, int? CustomerId = null);
