/*
 * Cashier-screen logic for the point-of-sale view model: scanning and lookup, cart edits, side
 * panels, held sales, manager approvals and offline completion. A lookup result enters through
 * HandleLookupAsync. It either fails, opens the variant panel, or parks the item in _pendingItem,
 * _pendingHit and _pendingSerial until CompletePendingAsync receives a weight or serial; otherwise
 * it goes straight to AddToCart. Every cart change goes to the cart service first, then Sync
 * mirrors the service's lines and totals into the bound rows, and Show writes the outcome to the
 * bar. Edits that need rights pass through WithPermissionAsync, which either runs them at once or
 * stores them in _afterApproval for ApproveAsync; ClosePanel drops that stored action. Editing
 * commands return early while PaymentsLocked holds, and FinishOfflineAsync saves a sale to the
 * outbox when the server cannot be reached.
 */
using System.Globalization;
using System.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using IxneMex.Application.Catalog;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Sales;
using IxneMex.Application.Security;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Desktop.Printing;
using IxneMex.Domain.Catalog;
using IxneMex.Domain.Sales;
using IxneMex.Hardware;
using IxneMex.Infrastructure.Data;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// The cashier screen — everything between open-shift and the receipt. It owns no database logic and
/// no printing of its own: it drives application services and reads back what they return.
/// </summary>
/// <remarks>
/// This is the surface a cashier spends the whole day on, so it is built for the register exactly as
/// the register is used: a barcode gun at one side of the bench, the fingers riding the numpad on the
/// other.
///
/// Failures arrive as <see cref="Result.ErrorKey"/> codes and are translated here, at the last moment.
/// Exceptions that are not anticipated are logged and answered with a generic message.
/// </remarks>
public sealed partial class CashierViewModel : ObservableObject
{
    // ------------------------------------------------------------- scan

    /// <summary>
    /// The other half of the lookup. The page translates what a tiered search returned into the same
    /// three things a barcode gun would have said — here is a line, who belongs to it, here is a card
    /// — so that nothing below this method knows a name was searched rather than scanned.
    /// </summary>
    private async Task HandleLookupAsync(LookupResult hit, string code, decimal? qty)
    {
        // Only three statuses stop here; every other status falls through to the serial check and
        // an ordinary add.
        switch (hit.Status)
        {
            case LookupStatus.NotFound:
                // Nothing is stored on an unknown code; the message repeats the code that was read
                // so the cashier can see a misread.
                Fail(Loc.F("pos.unknown", code), Loc.T("pos.unknownHint"));
                return;

            case LookupStatus.NeedsVariant:
                // Any typed quantity goes with the product into the variant panel, where PickAsync
                // reads it back after the choice is made.
                OpenVariants(hit.Item, qty);
                return;

            case LookupStatus.NeedsWeight:
                // A quantity typed before the scan is taken as the weight, and the hit is
                // relabelled Found so the cart treats it as an ordinary line. For example, typing
                // 0.75 and then scanning a weighed item adds 0.75 at once.
                if (qty is { } typed)
                {
                    AddToCart(hit with { Status = LookupStatus.Found }, typed);
                    return;
                }
                // Otherwise the hit is parked already marked Found, and _pendingSerial false sends
                // the next entry to the weight branch of CompletePendingAsync.
                _pendingItem = hit.Item;
                _pendingHit = hit with { Status = LookupStatus.Found };
                _pendingSerial = false;
                Show(BarState.Prompt, Name(hit.Item), Loc.T("pos.typeWeight"), $"{M(hit.UnitPrice)} / {hit.Item.UnitCode}");
                return;
        }

        // A serialised tool is never added by the scan that found its barcode: the shop needs to see
        // which one is leaving, and an asset that is already out or was never booked in is refused.
        if (hit.Item.Tracking == TrackingType.Serial)
        {
            // Setting _pendingSerial makes the next entry read as a serial, not a number; any
            // typed quantity is not kept, because the line is later added with a quantity of 1.
            _pendingItem = hit.Item;
            _pendingHit = hit;
            _pendingSerial = true;
            Show(BarState.Prompt, Name(hit.Item), Loc.T("pos.scanSerial"), M(hit.UnitPrice));
            return;
        }

        // With nothing typed, one unit is added.
        AddToCart(hit, qty ?? 1m);
        await Task.CompletedTask;
    }

    /// <summary>Finishes a line that was waiting on its second half — a kilo, or an asset's serial.</summary>
    private async Task CompletePendingAsync(string text)
    {
        // Both fields are set together by HandleLookupAsync and cleared together by CancelPending,
        // so this runs only while a line is pending.
        var item = _pendingItem!;
        var hit = _pendingHit!;

        if (_pendingSerial)
        {
            var serial = text.Trim();
            try
            {
                // The in-stock serials are asked for at the moment of the sale, so a piece sold at
                // another till moments ago is already missing from the list.
                var free = await _inventory.SerialsInStockAsync(item.ProductId, item.VariantId);
                if (!free.Contains(serial, StringComparer.OrdinalIgnoreCase)
                    || _cart.Lines.Any(l => l.Item.ProductId == item.ProductId && string.Equals(l.Serial, serial, StringComparison.OrdinalIgnoreCase)))
                {
                    // Not in stock — whether it was never booked in, sits on another line, or was
                    // already sold. One cashier outran another to the same piece, or this one did:
                    // either way it cannot be sold twice, and the page stays open for another.
                    Fail(Loc.F("pos.serialNotInStock", serial), Loc.T("pos.scanSerial"));
                    return;
                }
                // The stored spelling replaces what was typed, so a scan of "ab12" is recorded as
                // stock holds it, for example "AB12".
                serial = free.First(s => string.Equals(s, serial, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                // A failed stock query keeps the pending line, so the cashier can scan the serial
                // again.
                App.WriteLog(e);
                FailKey("err.unexpected");
                return;
            }

            // Pending is cleared before the add, so the next entry is read as a fresh scan
            // whatever AddToCart reports.
            CancelPending();
            AddToCart(hit, 1m, serial);
            return;
        }

        // A weight that does not parse repeats the weight prompt and keeps the pending line
        // waiting.
        if (!Num.TryParse(text, out var kilos))
        {
            Fail(Loc.T("pos.typeWeight"), "");
            return;
        }
        CancelPending();
        AddToCart(hit, kilos);
    }

    /// <summary>
    /// All four fields are reset together; this includes _pendingQty, which the variant panel set.
    /// </summary>
    private void CancelPending()
    {
        _pendingItem = null;
        _pendingHit = null;
        _pendingQty = null;
        _pendingSerial = false;
    }

    private void AddToCart(LookupResult hit, decimal qty, string? serial = null)
    {
        if (PaymentsLocked()) return; // total fixed; the × has nothing to count
        // The cart service decides whether the line can be added. On failure its error key is
        // shown and nothing is synced.
        var added = _cart.Add(hit, qty, serial);
        if (!added.Ok)
        {
            FailKey(added.ErrorKey);
            return;
        }
        var line = added.Value!;
        // Sync must run first, because the row for the new line exists only afterwards. The row is
        // found by reference to the CartLine the service returned.
        Sync();
        SelectedLine = Lines.First(l => ReferenceEquals(l.Line, line));

        // The bar restates what was understood — product, the portion as a quantity and as a unit
        // price — because a cashier who heard something different should know now.
        var partial = hit.Qty ?? qty;
        Show(BarState.Ok, Name(line.Item),
            $"{Num.Qty(partial)} {line.UnitCode} × {M(line.UnitPrice)}{(serial is null ? "" : "   ·   SN " + serial)}",
            M(line.Total));
    }

    // ------------------------------------------------------------- cart actions

    /// <summary>
    /// Rebuilds the visible cart from the service, in its own order. Line object identity is the key,
    /// so removals, increments and re-additions all come out right; changed values are assigned in
    /// place, which notifies the row but leaves its position alone.
    /// </summary>
    private void Sync()
    {
        // The service's list is the source; Lines only mirrors it.
        var truth = _cart.Lines;

        // Removal walks backwards so that RemoveAt does not shift rows the loop has yet to visit.
        for (var i = Lines.Count - 1; i >= 0; i--)
            if (!truth.Contains(Lines[i].Line)) Lines.RemoveAt(i);

        // Rows that already exist are never moved. Only a line without a row gets a new row,
        // inserted at its position i in service order.
        for (var i = 0; i < truth.Count; i++)
        {
            var l = truth[i];
            var row = Lines.FirstOrDefault(x => ReferenceEquals(x.Line, l));
            if (row is null) { row = new CartLineItem(l); Lines.Insert(i, row); }

            // Index is the 1-based row number the cashier sees.
            row.Index = i + 1;
            row.Name = Name(l.Item);
            // Joins the code (or the SKU when there is none), a pack factor such as "BOX × 12"
            // when the factor is not 1, and the serial, leaving out null or empty parts.
            row.Detail = string.Join("  ·  ", new[]
            {
                l.Code ?? l.Item.Sku,
                l.Factor != 1m ? $"{l.UnitCode} × {Num.Qty(l.Factor)}" : null,
                l.Serial is null ? null : $"SN {l.Serial}"
            }.Where(s => !string.IsNullOrEmpty(s)));
            // The unit is appended only to decimal-quantity items sold in their base unit, for
            // example "1.25 kg". A pack line already names its unit in Detail.
            row.Qty = Num.Qty(l.Qty) + (l.Item.AllowsDecimal && l.Factor == 1m ? " " + l.UnitCode : "");
            row.Price = M(l.UnitPrice);
            // The discount shown on a row adds the line's own discount to its share of any
            // invoice-wide discount.
            row.HasDiscount = l.Discount + l.InvoiceDiscountShare > 0m;
            row.Discount = row.HasDiscount ? "−" + M(l.Discount + l.InvoiceDiscountShare) : "";
            row.Total = M(l.Total);
            row.PriceChanged = l.PriceChanged;
        }

        var t = _cart.Totals;
        Total = M(t.Total);
        Subtotal = M(t.Subtotal);
        Discounts = t.Savings > 0m ? "−" + M(t.Savings) : M(0m);
        // The tax shown is the added tax plus the tax already included in prices, and HasTax
        // follows that same sum.
        Tax = M(t.Tax + t.TaxIncluded);
        HasTax = t.Tax + t.TaxIncluded > 0m;
        HasSavings = t.Savings > 0m;
        Savings = Loc.F("pos.youSaved", M(t.Savings));
        // Gives the number of lines and the total quantity of items.
        CountText = Loc.F("pos.count", t.Lines, Num.Qty(t.Items));
    }

    /// <summary>The line a change applies to — the selected one, or the last scanned.</summary>
    private CartLine? Target =>
        SelectedLine?.Line ?? _cart.Lines.LastOrDefault();

    /// <summary>Moves the selection one row; does nothing at either end.</summary>
    public void MoveSelection(int delta)
    {
        if (Lines.Count == 0) return;
        // With no selection, the start is placed just outside the list, so a first step down lands
        // on row one and a first step up lands on the last row. With 5 rows, a delta of −1 from no
        // selection gives index 4.
        var at = SelectedLine is null ? (delta > 0 ? -1 : Lines.Count) : Lines.IndexOf(SelectedLine);
        // Clamp keeps the selection on the first or last row instead of wrapping around.
        SelectedLine = Lines[Math.Clamp(at + delta, 0, Lines.Count - 1)];
    }

    /// <summary>Takes the number the buffer holds, or tells the cashier what to type first.</summary>
    private bool TakeNumber(out decimal value, string missingKey)
    {
        // On a parse failure the buffer is left as it is, so the cashier can correct it.
        if (!Num.TryParse(_buffer.Text, out value))
        {
            Fail(Loc.T(missingKey), "");
            return false;
        }
        // The buffer is cleared only after a number is taken.
        ClearEntry();
        return true;
    }

    [RelayCommand]
    private void SetQty()
    {
        if (PaymentsLocked()) return; // total fixed; the × has nothing to count
        var line = Target;
        if (line is null) { Fail(Loc.T("pos.noLine"), ""); return; }
        if (!TakeNumber(out var qty, "pos.typeQtyFirst")) return;

        // The service checks the new quantity; the bar then repeats it as typed.
        var set = _cart.SetQty(line, qty);
        if (!set.Ok) { FailKey(set.ErrorKey); return; }
        Sync();
        Show(BarState.Ok, Name(line.Item), Loc.F("pos.qtyChanged", Num.Qty(qty)), M(line.Total));
    }

    /// <summary>±1 on the selected line — the touch form of scanning the same code again.</summary>
    [RelayCommand]
    public void Step(string delta)
    {
        if (PaymentsLocked()) return; // total fixed; +1/−1 is a quantity
        var line = Target;
        if (line is null) return;
        // The command parameter is a signed step in text, such as "1" or "-1".
        var set = _cart.Step(line, int.Parse(delta));
        if (!set.Ok) { FailKey(set.ErrorKey); return; }
        Sync();
        // The quantity shown is read back from the line after the service has applied the step.
        Show(BarState.Ok, Name(line.Item), Loc.F("pos.qtyChanged", Num.Qty(line.Qty)), M(line.Total));
    }

    [RelayCommand]
    private Task SetPriceAsync()
    {
        if (PaymentsLocked()) return Task.CompletedTask; // total fixed; the price of a line is not it
        var line = Target;
        if (line is null) { Fail(Loc.T("pos.noLine"), ""); return Task.CompletedTask; }
        // The price is read, and the buffer cleared, before any approval is asked, so the approval
        // text can show both the old and the new price.
        if (!TakeNumber(out var price, "pos.typePriceFirst")) return Task.CompletedTask;

        // The price changes only inside this callback. If the panel is cancelled instead, the cart
        // stays as it was and the typed price is gone.
        return WithPermissionAsync("pos.price.change",
            Loc.F("pos.approve.price", Name(line.Item), M(line.UnitPrice), M(price)),
            async _ =>
            {
                // The line and price captured here are the ones the cashier chose, even if
                // approval comes later.
                var set = _cart.SetPrice(line, price);
                if (!set.Ok) { FailKey(set.ErrorKey); return; }
                Sync();
                Show(BarState.Ok, Name(line.Item), Loc.F("pos.priceChanged", M(price)), M(line.Total));
                // The trail records the list price against the new price, for example "10.00 ->
                // 8.50", and not the unit price the line held before.
                await _audit.WriteAsync("sale.price.changed", "Product", line.Item.Sku,
                    $"{line.ListPrice} -> {price}");
            });
    }

    /// <summary>
    /// A line discount by amount or percent, or — with nothing selected — across the whole invoice.
    /// Past <c>MaxDiscountPercent</c> it is held until someone with <c>pos.discount.large</c>
    /// approves it; at or under the limit it works unattended.
    /// </summary>
    [RelayCommand]
    private Task DiscountAsync(string kind)
    {
        if (PaymentsLocked()) return Task.CompletedTask; // total fixed; a discount is a way of changing it
        if (_cart.IsEmpty) { Fail(Loc.T("pos.noLine"), ""); return Task.CompletedTask; }
        if (!TakeNumber(out var value, "pos.typeDiscountFirst")) return Task.CompletedTask;
        // "%" selects a percentage; any other kind is read as an amount.
        var percent = kind == "%";

        // Unlike Target, only an explicit selection points at a line here; with no selection the
        // discount applies to the whole invoice.
        var line = SelectedLine?.Line;
        decimal forPercentCheck;
        if (line is not null)
        {
            // An amount is turned into a percentage of the line's gross for the limit test, so 5
            // off a gross of 40 becomes 12.5%. A zero gross counts as 0%, so it never needs
            // approval.
            forPercentCheck = percent ? value
                : line.Gross == 0 ? 0 : value / line.Gross * 100;
        }
        else
        {
            // Whole-invoice discount: measured against the whole invoice.
            var shelf = _cart.Lines.Sum(l => l.Gross - l.Discount);
            // The base is every line's gross less its existing line discount. For lines of 60 and
            // 40 with 10 already off, the base is 90, and an amount of 9 counts as 10%.
            forPercentCheck = percent ? value : shelf == 0 ? 0 : value / shelf * 100;
        }

        // The limit is read from the catalog settings on each call.
        var limit = _catalog.Settings.MaxDiscountPercent;
        // One delegate serves both paths and ignores the approver; a null line tells the cart
        // service that the discount covers the invoice.
        var apply = (Approver? _) =>
        {
            var set = _cart.Discount(line, value, percent);
            if (!set.Ok) { FailKey(set.ErrorKey); return Task.CompletedTask; }
            Sync();
            Show(BarState.Ok, line is null ? Loc.T("pos.invDiscountShort") : Name(line.Item),
                Loc.T("pos.discountApplied"), Total);
            return Task.CompletedTask;
        };
        // A discount exactly at the limit passes. A cashier who holds the large-discount right
        // skips the panel.
        if (forPercentCheck <= limit || _session.Has("pos.discount.large"))
            return apply(null);

        // The approval text shows the checked percentage rounded to one decimal in invariant
        // culture (12.46 becomes "12.5") beside the limit.
        return WithPermissionAsync("pos.discount.large",
            Loc.F("pos.approve.discount", Math.Round(forPercentCheck, 1).ToString(CultureInfo.InvariantCulture), Num.Qty(limit)),
            apply);
    }

    /// <summary>
    /// Takes the selected line off the bill — or, with nothing selected, the last one. Removal is
    /// unrestricted; the trail records what left.
    /// </summary>
    [RelayCommand]
    private async Task RemoveLineAsync()
    {
        if (PaymentsLocked()) return; // total fixed; the bill is as it was given
        // Like Target, removal falls back to the last line when nothing is selected.
        var line = SelectedLine?.Line ?? _cart.Lines.LastOrDefault();
        if (line is null) return;

        _cart.Remove(line);
        Sync();
        // The selection moves to the last row, so repeated presses remove lines from the bottom
        // up.
        SelectedLine = Lines.LastOrDefault();
        // The bar reads the quantity, price and total from the removed line object, which still
        // holds them.
        Show(BarState.Error, Loc.F("pos.removed", Name(line.Item)), $"{Num.Qty(line.Qty)} × {M(line.UnitPrice)}", "−" + M(line.Total));
        try
        {
            // The audit runs after the bill has changed; a failure is only logged, so the removal
            // stands.
            await _audit.WriteAsync("sale.line.removed", "Product", line.Item.Sku, $"{line.Qty} × {line.UnitPrice} = {line.Total}");
        }
        catch (Exception e) { App.WriteLog(e); }
    }

    /// <summary>
    /// Empties the whole of the bill. Two presses, not one: a cashier who reaches for this button has
    /// gone the wrong way, and losing forty lines to a mis-tap is not a thing to make easy. Between
    /// the two presses the bill is untouched.
    /// </summary>
    [RelayCommand]
    private async Task ClearInvoiceAsync()
    {
        if (PaymentsLocked()) return; // a paid bill cannot be emptied out from under a submit in flight
        if (_cart.IsEmpty) return;

        // The first press arms a four-second window and changes nothing. Only a second press
        // inside that window clears the bill, and once it lapses the next press arms again.
        if (DateTime.UtcNow > _clearArmedUntil)
        {
            _clearArmedUntil = DateTime.UtcNow.AddSeconds(4);
            Show(BarState.Prompt, Loc.T("pos.clearConfirm"), Loc.T("pos.clearConfirmHint"), Total);
            return;
        }

        // Disarming here means a later clear needs two presses again.
        _clearArmedUntil = DateTime.MinValue;
        // The total and line count are captured before Clear, for the trail.
        var total = _cart.Totals.Total;
        var count = _cart.Lines.Count;
        _cart.Clear();
        // The customer fields are reset too, so the next sale does not inherit them.
        ShareholderNo = "";
        CustomerName = "";
        Sync();
        Show(BarState.Idle, Loc.T("pos.cleared"), "", "");
        try
        {
            await _audit.WriteAsync("sale.cart.cleared", "Sale", null, $"{count} lines, {total}");
        }
        catch (Exception e) { App.WriteLog(e); }
    }

    // ------------------------------------------------------------- panel work

    private void ClosePanel()
    {
        // Closing any panel drops the stored approval action, so an approval waiting on that panel
        // is abandoned, and a quantity typed before a variant pick.
        Panel = CashierPanel.None;
        SearchText = "";
        _pendingQty = null;
        _afterApproval = null;
        ApprovalError = null;
    }

    /// <summary>Opens look-up, carrying the buffer across — typing a code and wanting the product is one gesture.</summary>
    [RelayCommand]
    private void OpenSearch()
    {
        Panel = CashierPanel.Search;
        PanelTitle = Loc.T("pos.search");
        // The buffer moves into the search box and is then cleared, so the same digits are not
        // also taken as a quantity.
        SearchText = _buffer.Text;
        ClearEntry();
        // Raised so the view can put keyboard focus in the search box.
        FocusSearch?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task PickAsync(ResultRow? row)
    {
        // PickFirstAsync passes null when there are no results.
        if (row is null) return;

        // Whatever was typed comes along — a pack's worth, or the kilos a scale already named.
        // The pre-picked quantity wins over it because it was the more recent decision the cashier
        // had actually made.
        var typed = _pendingQty ?? Multiplier;
        _pendingQty = null;
        // The panel is closed before the lookup, because HandleLookupAsync may open the variant
        // panel, and that panel must not be closed straight afterwards.
        ClosePanel();
        Multiplier = null; MultiplierText = "";
        // The SKU is passed as the code that failure messages will repeat.
        await HandleLookupAsync(_catalog.ForItem(row.Item)!, row.Sku, typed);
    }

    /// <summary>Enter in the panel's box picks the top result — the scanner could not be told otherwise.</summary>
    public Task PickFirstAsync() => PickAsync(SearchResults.FirstOrDefault());

    [RelayCommand]
    private void OpenQuick()
    {
        Panel = CashierPanel.Quick;
        PanelTitle = Loc.T("pos.quick");
        // Tiles are rebuilt on every opening; a category without a colour gets a fixed default.
        QuickTiles.Clear();
        foreach (var item in _catalog.QuickItems())
            QuickTiles.Add(new QuickTile(item, Name(item), M(item.Price) + (item.IsWeighed ? " / " + item.UnitCode : ""),
                item.CategoryColor ?? "#1F4FA8", null));
        // Images are loaded without awaiting, so the grid appears at once and pictures fill in
        // afterwards.
        LoadQuickImagesAsync();
    }

    /// <summary>
    /// Fetches the pictures the grid was opened without, one at a time in the background; a tile
    /// whose product has no photograph is left on its colour.
    /// </summary>
    private async Task LoadQuickImagesAsync()
    {
        // Count is read again on each pass because the collection can change across the awaits
        // inside the loop.
        for (var i = 0; i < QuickTiles.Count; i++)
        {
            var tile = QuickTiles[i];
            if (!tile.Item.HasImage) continue;
            // _images is kept across openings and keyed by ProductId; a null entry stops a product
            // without a picture from being fetched again.
            if (!_images.TryGetValue(tile.Item.ProductId, out var bytes))
            {
                try { bytes = await _products.GetImageAsync(tile.Item.ProductId); }
                catch (Exception e) { App.WriteLog(e); bytes = null; }
                _images[tile.Item.ProductId] = bytes; // a miss is remembered as a miss
            }

            // The panel may be closed, or reopened on different products, while this was off the
            // wire — paint only a tile that is still the one this photograph was fetched for.
            if (i < QuickTiles.Count && QuickTiles[i] == tile)
                QuickTiles[i] = tile with { Image = bytes };
        }
    }

    [RelayCommand]
    private async Task PickQuickAsync(QuickTile? tile)
    {
        if (tile is null) return;
        // Here a number in the buffer overrides the multiplier, and the buffer is cleared so the
        // number is not used twice.
        var typed = Multiplier;
        if (Num.TryParse(_buffer.Text, out var qty)) typed = qty;
        ClearEntry();
        ClosePanel();
        await HandleLookupAsync(_catalog.ForItem(tile.Item)!, tile.Item.Sku, typed);
    }

    private void OpenVariants(PosItem product, decimal? qty)
    {
        // The list is rebuilt from the catalog on every opening; a variant with no text is
        // labelled by its SKU.
        VariantChoices.Clear();
        foreach (var v in _catalog.VariantsOf(product.ProductId))
            VariantChoices.Add(new ResultRow(v, v.VariantText ?? v.Sku, v.Sku, M(v.Price)));

        // The quantity stays in _pendingQty so that PickAsync can apply it once a variant is
        // chosen.
        _pendingQty = qty;
        Panel = CashierPanel.Variant;
        PanelTitle = Loc.F("pos.pickVariant", Name(product));
        Show(BarState.Prompt, Name(product), Loc.T("pos.pickVariantHint"), "");
    }

    // ------------------------------------------------------------- hold / recall

    [RelayCommand]
    private async Task HoldAsync()
    {
        if (PaymentsLocked()) return; // put down or bill — not both, and the bill was already given
        if (_cart.IsEmpty) { Fail(Loc.T("pos.noLine"), ""); return; }
        // Holding also needs the CanHold right; without it the permission error is shown and the
        // bill stays.
        if (!CanHold) { FailKey("err.permission"); return; }

        try
        {
            // The service receives a snapshot of the cart, its line count and total, and the
            // trimmed shareholder number, or null when that number is blank.
            var number = await _held.HoldAsync(_cart.ToSnapshot(), _cart.Lines.Count, _cart.Totals.Total,
                ShareholderNo.Trim().Length > 0 ? ShareholderNo.Trim() : null);
            if (!number.Ok) { FailKey(number.ErrorKey); return; }

            // The total text is captured before Clear and Sync overwrite it, so the bar can still
            // show it.
            var total = Total;
            _cart.Clear();
            ShareholderNo = "";
            CustomerName = "";
            Sync();
            Show(BarState.Ok, Loc.F("pos.held", number.Value), Loc.T("pos.heldHint"), total);
        }
        catch (Exception e)
        {
            App.WriteLog(e);
            FailKey("err.unexpected");
        }
    }

    [RelayCommand]
    private async Task OpenHeldAsync()
    {
        // A held sale can be recalled only onto an empty counter, so it never mixes with lines
        // already scanned.
        if (!_cart.IsEmpty)
        {
            Fail(Loc.T("pos.recallNeedsEmpty"), Loc.T("pos.recallNeedsEmptyHint"));
            return;
        }

        try
        {
            HeldList.Clear();
            foreach (var row in await _held.ListAsync())
                HeldList.Add(new HeldItem(row,
                    Loc.F("pos.heldNo", row.Id),
                    $"{Format.Local(row.HeldAtUtc)}  ·  {row.UserName}  ·  {row.TerminalCode}  ·  {Loc.F("pos.lines", row.ItemCount)}",
                    M(row.Total)));

            // When nothing is held the bar says so and no panel opens.
            if (HeldList.Count == 0)
            {
                Show(BarState.Idle, Loc.T("pos.noHeld"), "", "");
                return;
            }
            Panel = CashierPanel.Held;
            PanelTitle = Loc.T("pos.recall");
        }
        catch (Exception e)
        {
            App.WriteLog(e);
            FailKey("err.unexpected");
        }
    }

    // ------------------------------------------------------------- approvals

    /// <summary>
    /// Runs <paramref name="run"/> at once when the signed-in cashier already holds
    /// <paramref name="permission"/>, or after a manager has approved it through the approval panel
    /// when they do not.
    /// </summary>
    /// <remarks>
    /// One cashier often opens the shift and another ends the day; asking on the spot lets whoever is
    /// on the till get a manager's approval: the approver is named for the audit trail, their own
    /// rights are what count, and the request failing never costs the cashier the line they were in
    /// the middle of taking.
    /// </remarks>
    private Task WithPermissionAsync(string permission, string action,
        Func<Approver?, Task> run)
    {
        // When no approval is needed, the action runs at once with a null approver.
        if (!NeedsApproval(permission)) return run(null);

        // Everything left over from an earlier approval (card, user, error) is reset before the
        // panel opens.
        ApprovalMode = DefaultApprovalMode;
        CardUid = "";
        CardRead = false;
        _approvalPermission = permission;
        _approvalAction = action;
        OnPropertyChanged(nameof(ApprovalAction));
        // The action is stored, and the method returns a completed task straight away, so a
        // caller's await ends before anyone has approved.
        _afterApproval = a => run(a);
        ApprovalUser = "";
        ApprovalError = null;
        Panel = CashierPanel.Approval;
        PanelTitle = Loc.T("pos.approvalTitle");
        Show(BarState.Prompt, Loc.T("pos.approvalTitle"), action, "");
        // Raised so the view can focus the first approval field.
        FocusApproval?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// What is being approved, in words — shown on the manager's panel and passed, with who said
    /// yes, to the approval service.
    /// </summary>
    public string ApprovalAction => _approvalAction;

    [RelayCommand]
    private async Task ApproveAsync()
    {
        // Does nothing when the panel was closed and the stored action dropped.
        if (_afterApproval is null) return;
        try
        {
            // The default ApprovalMode approves by card UID and PIN; any other mode uses a user
            // name and password. Both pass the permission and the action text.
            var approved = ApprovalMode == default
                ? await _approvals.ApproveByCardAsync(CardUid, ApprovalPin, _approvalPermission, _approvalAction)
                : await _approvals.ApproveAsync(ApprovalUser, ApprovalPassword, _approvalPermission, _approvalAction);
            // A refusal keeps the panel and the stored action in place, so the manager can try
            // again.
            if (!approved.Ok) { ApprovalError = Loc.T(approved.ErrorKey); SystemSounds.Hand.Play(); return; }

            // The action is copied first, because ClosePanel sets _afterApproval to null.
            var run = _afterApproval;
            ClosePanel();
            // The approver is passed to the action; errors from either the approval call or the
            // action are logged and shown in ApprovalError.
            await run(approved.Value);
        }
        catch (Exception e)
        {
            App.WriteLog(e);
            ApprovalError = Loc.F("err.unexpected", e.Message);
        }
    }

    [RelayCommand]
    private void CancelPanel()
    {
        if (Panel == CashierPanel.OpenShift) return; // the shift form IS the screen; there is nothing behind it

        // Backing out of the number pad onto the sale it was opened over clears the card method,
        // so the next submit does not go through as a card sale without asking how much.
        if (Panel == CashierPanel.Pay) CardMethod = null;

        ClosePanel();
        // Cancelling any other panel also drops its pending approval through ClosePanel.
        Show(BarState.Idle, Loc.T("pos.cancelled"), "", "");
    }

    /// <summary>
    /// Leaves the cashier screen — refused while a credit is pending or the bill still has lines.
    /// </summary>
    [RelayCommand]
    private void Exit()
    {
        // A sale printed on the counter paper but never acknowledged is worth more than not leaving:
        // leaving here would take the very screen that remembers it.
        if (_credit is not null)
        {
            Fail(Loc.T("ret.creditPending"), CreditText);
            return;
        }

        // A bill sitting on the counter is not cleared by leaving; it may be held from here.
        if (!_cart.IsEmpty)
        {
            Fail(Loc.T("pos.exitNeedsEmpty"), Loc.T("pos.recallNeedsEmptyHint"));
            return;
        }

        // The view decides how to close once this event is raised.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether there is anything to abandon — New Sale does nothing to an empty counter.</summary>
    public bool HasItems => !_cart.IsEmpty;

    // ------------------------------------------------------------- offline selling
    //
    // A store keeps taking money when the server stops answering, and counts every receipt afterwards.
    // Each offline sale is held durably on this machine with its own number; it is uploaded when
    // the connection returns. Nothing here changes what a sale is — the terminal runs the same check
    // before anything is held.

    private SaleOutbox? _outbox;               // null when the fallback is not configured
    private OutboxSync? _outboxSync;

    private void UseOutbox()
    {
        // Either service may be missing; a null outbox turns offline completion off.
        _outbox = App.Services?.GetService<SaleOutbox>();
        _outboxSync = App.Services?.GetService<OutboxSync>();
        UpdateOfflineText();
    }

    /// <summary>Sales held for the server, for the badge and the menu's count.</summary>
    public int OutboxCount => _outbox?.Count ?? 0;

    private void UpdateOfflineText()
    {
        // Three possible texts: the offline pill with the held count, a sending note while online
        // with a backlog, or nothing.
        var held = OutboxCount;
        OfflineText = IsOffline
            ? Loc.F("off.pill", held)
            : held > 0 ? Loc.F("off.sending", held) : "";
    }

    /// <summary>
    /// Completes a sale the server could not be reached for — the same payment the shop received,
    /// held on this machine with its receipt number. False when it was not a connection failure (or
    /// no outbox was given): those go through the ordinary error path.
    /// </summary>
    private async Task<bool> FinishOfflineAsync(Exception e)
    {
        // Returns false when there is no outbox, no open shift, or the error is not a connection
        // failure, so the caller takes its ordinary error path.
        if (_outbox is null || _shift is null || !ConnectionFailures.IsConnectionFailure(e)) return false;

        // The offline flag is set before preparing, so the badge shows it even if preparation
        // fails.
        IsOffline = true;
        var pays = Payments.Select(p => new PaymentInput(p.Method, p.Amount, p.Reference)).ToList();
        // The number comes from the outbox for this terminal's code, with "T" used when there is
        // no code.
        var prepared = _sales.PrepareOffline(_cart, pays, _shift.Id,
            _outbox.NextNumber(_session.TerminalCode ?? "T"));
        // A failed preparation still returns true: the error shows on the pay panel, and the cart
        // is kept for another try.
        if (!prepared.Ok) { PayError = Loc.T(prepared.ErrorKey); SystemSounds.Hand.Play(); UpdateOfflineText(); return true; }

        // The sale is saved before the cart is cleared and the receipt printed, so a print failure
        // cannot lose it.
        _outbox.Save(prepared.Value!);
        var receipt = SaleService.Receipt(prepared.Value!, CustomerName.Length > 0 ? CustomerName : null);
        // Whether cash was taken is read before ClearAfterSale runs, and it is passed on to
        // PrintAsync.
        var hadCash = Payments.Any(p => p.Method == PaymentMethod.Cash);
        ClearAfterSale();
        // The count is refreshed after the save, so it includes this sale.
        UpdateOfflineText();
        var outcome = await PrintAsync(
            ReceiptLayout.Receipt(receipt, _store, await HardwareAsync(), _currency), receipt.Number, hadCash);

        // Said plainly: the sale was saved offline and is still to be uploaded.
        Show(BarState.Prompt, Loc.F("off.saved", receipt.Number),
            (receipt.Change > 0m ? Loc.F("pay.changeDue", M(receipt.Change)) : Loc.T("pay.noChange"))
            + "   ·   " + Loc.T("off.savedHint") + outcome,
            receipt.Change > 0m ? M(receipt.Change) : M(receipt.Total));
        // True tells the caller the failure has been handled here.
        return true;
    }
}
