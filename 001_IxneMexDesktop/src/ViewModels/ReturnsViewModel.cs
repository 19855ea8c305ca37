/*
 * Loads issued returns for a date window and search text into Items, and reloads whenever From, To
 * or Search changes. A ticket counter drops any response that a newer load has overtaken.
 * Selecting a row fetches that return's receipt snapshot, renders it as the preview bitmap and
 * keeps it in _receipt. The reprint command prints that same snapshot with the current store and
 * hardware settings, then writes an audit entry. The constructor starts the first load.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Platform;
using IxneMex.Application.Sales;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Desktop.Printing;
using IxneMex.Domain.Common;
using IxneMex.Domain.Sales;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// One row of the back-office list. The server's <see cref="ReturnRow"/> carries the raw
/// facts; the texts the screen shows are resolved here, in the active language.
/// </summary>
public sealed record ReturnListItem(ReturnRow Row, string Time, string Kind, string Total, string Method, string Credit);

/// <summary>
/// History → "What was returned / refunded". Every row is one issued return.
/// There is no create action here.
/// </summary>
public sealed partial class ReturnsViewModel : ViewModelBase
{
    private readonly ReturnService _returns;
    private readonly SettingsService _settings;
    private readonly HardwareSettingsService _hardware;
    private readonly ReceiptPrinter _printer;
    private readonly AuditService   _audit;

    /// <summary>Discards a response that a later request has already superseded (a fast typist).</summary>
    private int _ticket;

    public ObservableCollection<ReturnListItem> Items { get; } = [];

    /// <summary>Inclusive. Default is a month.</summary>
    [ObservableProperty] private DateTime? _from = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime? _to = DateTime.Today;
    [ObservableProperty] private string _search = "";

    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private ReturnListItem? _selected;
    [ObservableProperty] private BitmapSource? _preview;

    private ReturnReceipt? _receipt;

    public ReturnsViewModel(ReturnService returns, SettingsService settings,
        HardwareSettingsService hardware, ReceiptPrinter printer, AuditService audit)
    {
        _returns = returns;
        _settings = settings;
        _hardware = hardware;
        _printer = printer;
        _audit = audit;
        SafeAsync(LoadAsync);
    }

    /// <summary>
    /// Kept (not replaced) while the rows are rebuilt. The chosen days become a UTC window:
    /// from the start of the first day up to the start of the day after the last one.
    /// </summary>
    private async Task LoadAsync()
    {
        // The counter is taken before the await and compared after it. Typing "ab" starts a load
        // for "a" with ticket 1 and a load for "b" with ticket 2, so the reply for "a" is ignored
        // whenever it arrives.
        int ticket = ++_ticket;

        // DateTime.Date keeps the value's kind, and ToUniversalTime treats an unspecified kind as
        // local time. Choosing days 1 to 3 therefore asks for the UTC range from the start of day
        // 1 up to the start of day 4. An empty picker passes null for that bound.
        DateTime? fromUtc = From is { } f ? f.Date.ToUniversalTime() : null;
        DateTime? toUtc   = To   is { } t ? t.Date.AddDays(1).ToUniversalTime() : null;

        IReadOnlyList<ReturnRow> list = await _returns.ListAsync(fromUtc, toUtc, Search);
        if (ticket != _ticket) return;   // a newer request is in flight

        Items.Clear();
        foreach (ReturnRow r in list)
        {
            // Only exchanges get a credit text. It is appended to the Kind column after " · " and
            // is also kept separately in Credit. Every other kind gets an empty string.
            string credit = r.Kind != ReturnKind.Exchange ? ""
                : Loc.T(r.CreditUsed ? "ret.credit.used" : "ret.credit.open");
            Items.Add(new ReturnListItem(r,
                Format.Local(r.AtUtc),
                Loc.T($"ret.kind.{r.Kind}") + (credit.Length > 0 ? " · " + credit : ""),
                Num.Money(r.Total), Loc.T($"pay.method.{r.RefundMethod}"), credit));
        }

        // The sum is taken over the server list. Every row of that list was added to Items, so the
        // count and the total describe the same rows.
        decimal total = list.Sum(r => r.Total);
        Summary = Loc.F("ret.summary", Items.Count, Num.Money(total));
    }

    /// <summary>
    /// Paper preview of the selected return, beside the list. The receipt snapshot is fetched
    /// again for the selected row.
    /// </summary>
    private async Task ShowAsync()
    {
        // Both are cleared before any await. A deselected row, or a return with no receipt, then
        // leaves no stale preview and nothing for reprint.
        Preview = null;
        _receipt = null;
        if (Selected is not { } selected) return;

        ReturnReceipt? receipt = await _returns.ReceiptAsync(selected.Row.Id);
        // A return selected while this one loaded owns the preview and the receipt now.
        if (receipt is null || selected != Selected) return;
        _receipt = receipt;

        StoreSettings store = await _settings.GetStoreAsync();
        HardwareSettings hardwareSettings = await _hardware.GetAsync();
        if (selected != Selected) return;
        CurrencyInfo cur = Currencies.Get(store.Currency);
        Preview = ReceiptLayout.Render(
            ReceiptLayout.ReturnReceipt(receipt, store, hardwareSettings, cur)).Bitmap;
    }

    /// <summary>
    /// A copy of the return's receipt. The return is not touched; the reprint is audited.
    /// </summary>
    [RelayCommand]
    private Task ReprintAsync() => RunAsync(async () =>
    {
        // Without a loaded snapshot there is nothing to reprint, so the command does nothing. The
        // snapshot is taken once, so a selection changed while printing doesn't change the copy.
        if (_receipt is not { } receipt) return;

        StoreSettings store      = await _settings.GetStoreAsync();
        HardwareSettings hardware = await _hardware.GetAsync();
        CurrencyInfo cur             = Currencies.Get(store.Currency);

        PrintOutcome outcome = await _printer.PrintAsync(
            ReceiptLayout.ReturnReceipt(receipt, store, hardware, cur),
            receipt.Number + "-copy");
        // The audit entry is written before the outcome is checked, so failed print attempts are
        // audited as well.
        await _audit.WriteAsync("receipt.reprinted", "Return", receipt.Number);

        if (!outcome.Ok)
        {
            Error = Loc.T(outcome.ErrorKey) + (outcome.Detail is null ? "" : " (" + outcome.Detail + ")");
            return;
        }
        // When the output went to a file, its path is shown. Otherwise the message confirms the
        // reprinted receipt number.
        Info = outcome.SavedFile is { } p
            ? Loc.F("printer.savedFile", p)
            : Loc.F("pay.reprinted", receipt.Number);
    });

    /// <summary>
    /// Any change to the window, the search text or the selection starts a new load or preview.
    /// </summary>
    partial void OnFromChanged(DateTime? value) => SafeAsync(LoadAsync);
    partial void OnToChanged(DateTime? value) => SafeAsync(LoadAsync);
    partial void OnSearchChanged(string value) => SafeAsync(LoadAsync);
    partial void OnSelectedChanged(ReturnListItem? value) => SafeAsync(ShowAsync);
}
