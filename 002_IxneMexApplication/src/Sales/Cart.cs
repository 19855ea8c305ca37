/*
 * Holds a live point-of-sale cart and checks every change to quantity, price, line discount or
 * invoice discount before applying it. Each successful change then calls Recalculate, which
 * rebuilds gross, spreads the invoice discount over the lines, works out tax and replaces Totals.
 * The lines and InvoiceDiscount are the only inputs to Recalculate, and line amounts and Totals
 * are current only after it has run. ToSnapshot copies the cart into a record, and Restore
 * rebuilds it from one, resolving each product again.
 */
using IxneMex.Application.Common;

namespace IxneMex.Application.Sales;

/// <summary>Portable, immutable copy of a live cart line (UI-tier draft parking).</summary>
public sealed record CartSnapshotLine(int ProductId, int? VariantId, string Code, string UnitCode,
    decimal Factor, decimal Qty, decimal UnitPrice, decimal Discount, string? Serial, bool FromScale);

/// <summary>Live POS cart: the one authority for quantities (max 9999), discounts and totals.</summary>
public sealed class Cart
{
    public const decimal MaxQty = 9999;

    private readonly List<CartLine> _lines = [];
    /// <summary>
    /// Number of places that R rounds money to and that SetPrice accepts in a price; defaults to 3.
    /// </summary>
    private int decimals;
    /// <summary>
    /// Replaced as a whole on each recalculation; the constructor seeds zeros so it is never null.
    /// </summary>
    public CartTotals Totals { get; private set; }

    public IReadOnlyList<CartLine> Lines => _lines;

    /// <summary>Invoice-wide discount in currency, distributed to the lines on recalculation.</summary>
    public decimal InvoiceDiscount { get; private set; }

    /// <summary>Invoice-wide discount as a percentage of (line discounts applied) gross, 2 dp.</summary>
    public decimal InvoiceDiscountPercent
    {
        get
        {
            // Reads Gross as last set by Recalculate; e.g. discounted gross 200 and
            // InvoiceDiscount 15 give 7.5.
            var preDiscount = _lines.Sum(l => l.Gross - l.Discount);
            return preDiscount == 0 ? 0 : Math.Round(InvoiceDiscount / preDiscount * 100, 2);
        }
    }

    /// <summary>The buyer's shareholder number; null = not provided (walk-in).</summary>
    public string? ShareholderNo { get; set; }

    /// <summary>The buyer (customer record) — optional (walk-in = null).</summary>
    public int? CustomerId { get; set; }

    public Guid Id { get; private set; }
    public bool IsEmpty => _lines.Count == 0;
    public int Decimals => decimals;

    public Cart(int decimals = 3)
    {
        this.decimals = decimals;
        Id = Guid.NewGuid();
        Totals = new CartTotals(0, 0, 0, 0, 0, 0, 0, 0);
    }

    /// <summary>
    /// Rounds half away from zero to the cart's places; with 3 places, 1.2345 becomes 1.235.
    /// </summary>
    private decimal R(decimal v) => Math.Round(v, decimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns an error key or null; quantities with more than three decimal places fail, so 1.2345
    /// is rejected while 1.25 passes when decimals are allowed.
    /// </summary>
    private static string? CheckQty(decimal qty, bool allowsDecimal)
    {
        if (qty <= 0 || qty > MaxQty) return "err.cart.qty";
        if (!allowsDecimal && qty != decimal.Truncate(qty)) return "err.stock.wholeUnits";
        return decimal.Round(qty, 3) != qty ? "err.cart.qty" : null;
    }

    /// <summary>
    /// Adds a found item: a scale label brings its own quantity (times the multiplier), and a plain
    /// repeat of an unchanged line without a serial raises that line's quantity instead of adding one.
    /// </summary>
    public Result<CartLine> Add(LookupResult hit, decimal qty, string? serial)
    {
        if (hit.Status != LookupStatus.Found || hit.Item is not { } item) return Result<CartLine>.Fail("err.notFound");
        var fromScale = hit.Qty is not null;
        if (hit.Qty is { } portion) qty *= portion;
        var code = hit.Code ?? item.Sku;
        var unit = hit.UnitCode ?? item.UnitCode;
        var same = serial is null && !fromScale
            ? _lines.FirstOrDefault(l => l.Item == item && l.Code == code && l.UnitCode == unit && l.Factor == hit.Factor
                && l.Serial is null && !l.FromScale && l.ListPrice == hit.UnitPrice && !l.PriceChanged)
            : null;
        if (same is not null)
        {
            var step = SetQty(same, same.Qty + qty);
            return step.Ok ? Result<CartLine>.Success(same) : Result<CartLine>.Fail(step.ErrorKey!);
        }
        var err = CheckQty(qty, item.AllowsDecimal && hit.Factor == 1m);
        if (err is not null) return Result<CartLine>.Fail(err);
        var line = new CartLine(item, code, unit, hit.Factor, hit.UnitPrice, qty, serial, fromScale);
        _lines.Add(line);
        Recalculate();
        return Result<CartLine>.Success(line);
    }

    /// <summary>A discount on a line, or with no line on the whole invoice, as an amount or a percentage.</summary>
    public Result Discount(CartLine? line, decimal value, bool percent)
        => line is null
            ? percent ? SetInvoiceDiscountPercent(value) : SetInvoiceDiscount(value)
            : percent ? SetLineDiscountPercent(line, value) : SetLineDiscount(line, value);

    public Result SetQty(CartLine line, decimal qty)
    {
        if (!_lines.Contains(line)) return Result.Fail("err.notFound");
        // Serial-numbered lines and scale-weighed lines keep the quantity they were added with.
        if (line.Serial is not null) return Result.Fail("err.cart.serialQty");
        if (line.FromScale) return Result.Fail("err.cart.scaleQty");
        var err = CheckQty(qty, line.AllowsDecimalQty);
        if (err is not null) return Result.Fail(err);
        line.Qty = qty;
        // Keeps Net non-negative: qty 2 at 10 with discount 15, cut to qty 1, gives gross 10, so
        // the discount resets to 0.
        if (line.Discount > R(line.Qty * line.UnitPrice)) line.Discount = 0;
        Recalculate();
        return Result.Success;
    }

    /// <summary>
    /// Goes through SetQty, so stepping a quantity of 1 down by 1 fails with err.cart.qty and does
    /// not remove the line.
    /// </summary>
    public Result Step(CartLine line, int delta) => SetQty(line, line.Qty + delta);

    public Result SetPrice(CartLine line, decimal price)
    {
        if (!_lines.Contains(line)) return Result.Fail("err.notFound");
        // A price with more places than the cart's decimals fails the round-trip equality check.
        if (price < 0 || price > 1_000_000 || Math.Round(price, decimals) != price)
            return Result.Fail("err.cart.price");
        line.UnitPrice = price;
        line.Discount = 0; // a price change voids a prior line discount
        Recalculate();
        return Result.Success;
    }

    /// <summary>Fixed line discount; 0..gross.</summary>
    public Result SetLineDiscount(CartLine line, decimal amount)
    {
        if (!_lines.Contains(line)) return Result.Fail("err.notFound");
        amount = R(amount);
        // Ceiling is computed the same way Recalculate computes Gross, so it does not depend on a
        // stale Gross.
        if (amount < 0 || amount > R(line.Qty * line.UnitPrice)) return Result.Fail("err.cart.discount");
        line.Discount = amount;
        Recalculate();
        return Result.Success;
    }

    /// <summary>Percentage line discount (0..100, rounded to the cart's decimals); 0..gross either way.</summary>
    public Result SetLineDiscountPercent(CartLine line, decimal percent)
        => percent is < 0 or > 100
            ? Result.Fail("err.cart.discount")
            : SetLineDiscount(line, R(line.Qty * line.UnitPrice) * percent / 100);

    /// <summary>Invoice-wide fixed discount; 0..(sum of line discounted gross); distributed by weight
    /// with remainder to the last line.</summary>
    public Result SetInvoiceDiscount(decimal amount)
    {
        amount = R(amount);
        // The ceiling is the gross left after line discounts, the same base that Recalculate
        // spreads over.
        var sum = _lines.Sum(l => R(l.Qty * l.UnitPrice) - l.Discount);
        if (amount < 0 || amount > sum) return Result.Fail("err.cart.discount");
        InvoiceDiscount = amount;
        Recalculate();
        return Result.Success;
    }

    /// <summary>Percentage invoice discount (0..100); same validation as <see cref="SetInvoiceDiscount"/>.</summary>
    public Result SetInvoiceDiscountPercent(decimal percent)
        => percent is < 0 or > 100
            ? Result.Fail("err.cart.discount")
            : SetInvoiceDiscount(_lines.Sum(l => R(l.Qty * l.UnitPrice) - l.Discount) * percent / 100);

    public void Remove(CartLine line)
    {
        _lines.Remove(line);
        // Removing a line can shrink the base below the current invoice discount, so the discount
        // is dropped rather than left too large.
        if (InvoiceDiscount > _lines.Sum(l => R(l.Qty * l.UnitPrice) - l.Discount)) InvoiceDiscount = 0;
        Recalculate();
    }

    /// <summary>
    /// A fresh Id marks the cleared cart as a new sale.
    /// </summary>
    public void Clear() { _lines.Clear(); InvoiceDiscount = 0; ShareholderNo = null; CustomerId = null; Id = Guid.NewGuid(); Recalculate(); }

    private void Recalculate()
    {
        // Gross must be refreshed first because every later step reads it.
        foreach (var l in _lines) l.Gross = R(l.Qty * l.UnitPrice);

        var preDiscount = _lines.Sum(l => l.Gross - l.Discount);
        if (InvoiceDiscount > preDiscount) InvoiceDiscount = 0; // re-validate on prior-line removal

        // Distribute by weight, last line takes the remainder; every share ≤ its
        // line's discounted gross, so Total ≥ 0.
        var left = InvoiceDiscount;
        for (var i = 0; i < _lines.Count; i++)
        {
            var l = _lines[i];
            // Each share is proportional and the last line takes what is left, so the shares add
            // up to InvoiceDiscount exactly; with three lines of 10 and a discount of 10 at 2
            // places, the shares are 3.33, 3.33 and 3.34.
            var share = i == _lines.Count - 1 || preDiscount == 0
                ? left
                : R(InvoiceDiscount * (l.Gross - l.Discount) / preDiscount);
            // The cap keeps each line's Net at or above zero, and a share rounded up never takes
            // more than is left, so no later line gets a negative share.
            share = Math.Min(share, Math.Min(left, l.Gross - l.Discount));
            l.InvoiceDiscountShare = share; left -= share;
            l.Net = l.Gross - l.Discount - share;

            // Inclusive tax is taken out of Net (Net 115 at 15% gives tax 15 and total 115);
            // exclusive tax is added on top (Net 100 gives tax 15 and total 115).
            var t = l.Item.TaxPercent / 100m;
            if (t == 0) { l.Tax = 0; l.Total = l.Net; }
            else if (l.Item.TaxInclusive) { l.Tax = R(l.Net - l.Net / (1 + t)); l.Total = l.Net; }
            else { l.Tax = R(l.Net * t); l.Total = l.Net + l.Tax; }
        }

        // Decimal-quantity and scale lines count as one item each, and exclusive and inclusive tax
        // are totalled separately.
        Totals = new CartTotals(
            _lines.Count,
            _lines.Sum(l => l.FromScale || l.Item.AllowsDecimal ? 1 : l.Qty),
            _lines.Sum(l => l.Gross),
            _lines.Sum(l => l.Discount),
            InvoiceDiscount,
            _lines.Where(l => !l.Item.TaxInclusive).Sum(l => l.Tax),
            _lines.Where(l => l.Item.TaxInclusive).Sum(l => l.Tax),
            _lines.Sum(l => l.Total));
    }

    /// <summary>Copy of the current live cart as a portable record (UI-tier draft parking).</summary>
    public CartSnapshot ToSnapshot() => new(
        _lines.Select(l => new CartSnapshotLine(l.Item.ProductId, l.Item.VariantId, l.Code,
            l.UnitCode, l.Factor, l.Qty, l.UnitPrice, l.Discount, l.Serial, l.FromScale)).ToList(),
        InvoiceDiscount, ShareholderNo, CustomerId);

    /// <summary>Rebuild the cart from a snapshot; an unresolvable line is SKIPPED and
    /// counted so the UI can tell which items are gone.
    /// Lines are re-inserted directly, without folding duplicates.</summary>
    public int Restore(CartSnapshot snap, Func<int, int?, PosItem?> resolve)
    {
        // Clear also issues a new Id; the lines below are added straight to the list, skipping the
        // setters' checks, and are priced once by the final Recalculate.
        Clear(); // full reset
        var skipped = 0;
        foreach (var sl in snap.Lines)
        {
            var item = resolve(sl.ProductId, sl.VariantId);
            if (item is null) { skipped++; continue; }
            _lines.Add(new CartLine(item, sl.Code, sl.UnitCode, sl.Factor, sl.UnitPrice,
                sl.Qty, sl.Serial, sl.FromScale) { Discount = sl.Discount });
        }
        ShareholderNo = snap.ShareholderNo;
        CustomerId = snap.CustomerId;
        // Set before Recalculate, which zeroes it if the skipped lines leave too small a base.
        InvoiceDiscount = snap.InvoiceDiscount;
        Recalculate();
        return skipped;
    }
}
