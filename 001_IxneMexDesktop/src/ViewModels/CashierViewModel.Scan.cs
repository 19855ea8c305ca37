/*
 * Turns keyboard and keypad input into cart actions. Characters collect in the shared scan buffer.
 * '*' or the keypad's x key turns the text typed so far into a stored multiplier. Enter is routed
 * by whichever panel is open: card reading, return lookup, payment, or shift opening and closing.
 * With no panel open, Enter either becomes the weight of a pending item or a catalogue lookup.
 */
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Common;
using IxneMex.Application.Sales;
using IxneMex.Domain.Inventory;
using IxneMex.Domain.Sales;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using System.Threading.Tasks;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class CashierViewModel
{
public void TypeChar(char c)
{
    // Keys are dropped until the catalogue has loaded.
    if (!IsReady) return;
    // '*' never enters the buffer; it turns the text typed so far into the multiplier.
    if (c == '*') { SetMultiplier(); return; }
    _buffer.Add(c, Environment.TickCount64);
    Entry = _buffer.Text;
}

public void Backspace()
{
    _buffer.Backspace();
    Entry = _buffer.Text;
}

[RelayCommand]
    private void Key(string key)
    {
        switch (key)
        {
            case "back": Backspace(); break;
            case "clear": ClearEntry(); break;
            case "x": SetMultiplier(); break;
            default:
                // Keypad characters are stamped one second in the past, unlike keyboard
                // characters, which carry the current tick.
                foreach (var c in key) _buffer.Add(c, Environment.TickCount64 - 1000);
                Entry = _buffer.Text;
                break;
        }
    }

    private void ClearEntry()
    {
        _buffer.Clear();
        Entry = "";
        Multiplier = null;
        MultiplierText = "";
    }

    private void SetMultiplier()
    {
        // Only 1 to 9999 is accepted. Typing 3 then * gives "× 3"; 0, 12000 or an empty buffer
        // fails and keeps the typed text.
        if (!Num.TryParse(_buffer.Text, out var qty) || qty <= 0 || qty > Cart.MaxQty)
        {
            Fail(Loc.T("pos.typeQtyFirst")); return;
        }
        Multiplier = qty;
        MultiplierText = "× " + Num.Qty(qty);
        _buffer.Clear(); Entry = "";
    }

    /// <summary>Escape: close the panel, cancel the pending item, then clear whatever is typed.</summary>
    public void Escape()
    {
        // Escape never dismisses the open-shift panel.
        if (Panel == CashierPanel.OpenShift) return;
        if (Panel == CashierPanel.Pay)
        {
            // Each press undoes only one thing, in this order: a pending card, an open panel, a
            // pending item, typed text or multiplier, and finally the selected line.
            if (CardMethod is not null) { CardMethod = null; Show(BarState.Idle, Loc.T("pos.cancelled"), "", ""); return; }
        }
        if (Panel != CashierPanel.None) { ClosePanel(); return; }
        if (_pendingItem is not null) { CancelPending(); Show(BarState.Idle, Loc.T("pos.cancelled"), "", ""); return; }
        if (!_buffer.IsEmpty || Multiplier is not null) { ClearEntry(); return; }
        SelectedLine = null;
    }

    /// <summary>One press turns the typed line into a scan, a multiplier, or a
    /// priced weight pending.</summary>
    [RelayCommand]
    public async Task EnterAsync()
    {
        if (!IsReady) return;
        // While a card PIN approval waits for the card, Enter reads the buffer as the card, not as
        // a product.
        if (Panel == CashierPanel.Approval && ApprovalMode == ApprovalMode.Card && !CardRead)
        {
            var scan = _buffer.Enter(Environment.TickCount64);
            Entry = "";
            if (scan is not null) CardPresented(scan.Code);
            return;
        }
        if (Panel == CashierPanel.Return)
        {
            // On the return panel the line is a sale number to look up.
            var scan = _buffer.Enter(Environment.TickCount64);
            Entry = "";
            if (scan is not null)
            {
                ReturnNumber = scan.Code;
                await FindReturnSaleAsync();
            }
            return;
        }
        if (Panel == CashierPanel.Pay) { await PayEnterAsync(); return; }
        if (Panel == CashierPanel.OpenShift) { await OpenShiftAsync(); return; }
        if (Panel == CashierPanel.CloseShift) { await CloseShiftAsync(); return; }
        // Without a ready shift, selling input is thrown away with its multiplier.
        if (!ShiftReady()) { ClearEntry(); return; }

        var input = _buffer.Enter(Environment.TickCount64);
        Entry = "";
        if (input is null)
        {
            // An empty Enter with a weighed item pending asks for the weight; an item pending a
            // serial stays silent.
            if (_pendingItem is not null && !_pendingSerial) Fail(Loc.T("pos.typeWeight"));
            return;
        }

        // Pending mode: this line is the weight, whatever it contains.
        if (_pendingItem is not null) { await CompletePendingAsync(input.Code); return; }

        // A number glued to the code overrides a multiplier set with '*'. If the glued number
        // fails to parse, the stored multiplier is kept for the next try.
        var multiplier = Multiplier;
        if (input.Prefix.Length > 0)
        {
            if (!Num.TryParse(input.Prefix, out var glued)) { Fail(Loc.T("err.cart.qty")); return; }
            multiplier = glued;
        }
        // Any multiplier is used for one lookup only and then cleared, whatever the lookup finds.
        Multiplier = null; MultiplierText = "";
        await HandleLookupAsync(_catalog.Lookup(input.Code), input.Code, multiplier);
    }
}
