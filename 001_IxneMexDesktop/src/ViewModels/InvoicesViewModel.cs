/*
 * Lists past sales for a local date range and search text, shows their count and total, and
 * renders a receipt preview for the selected sale. Changing From, To or Search reloads the list,
 * and changing the selection reloads both the preview and the cached receipt. Reprint sends that
 * cached receipt to the printer with a "-copy" job name and records an audit entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Platform;
using IxneMex.Application.Sales;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Printing;
using IxneMex.Domain.Common;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class InvoicesViewModel : ViewModelBase
{
    private readonly SaleService _sales;
    private readonly SettingsService _settings;
    private readonly HardwareSettingsService _hardware;
    private readonly ReceiptPrinter _printer;
    private readonly AuditService _audit;
    /// <summary>
    /// Load counter: each load takes the next value, and a load whose value is no longer the latest
    /// drops its rows, so a slow earlier query cannot overwrite newer results.
    /// </summary>
    private int _ticket;
    private SaleReceipt? _receipt;

    public ObservableCollection<InvoiceItem> Items { get; } = new();

    [ObservableProperty] private DateTime? _from = DateTime.Today;
    [ObservableProperty] private DateTime? _to = DateTime.Today;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private InvoiceItem? _selected;
    [ObservableProperty] private BitmapSource? _preview;

    public InvoicesViewModel(SaleService sales, SettingsService settings, HardwareSettingsService hardware,
        ReceiptPrinter printer, AuditService audit)
    {
        _sales = sales;
        _settings = settings;
        _hardware = hardware;
        _printer = printer;
        _audit = audit;
        SafeAsync(LoadAsync);
    }

    partial void OnFromChanged(DateTime? value) => SafeAsync(LoadAsync);
    partial void OnToChanged(DateTime? value) => SafeAsync(LoadAsync);
    partial void OnSearchChanged(string value) => SafeAsync(LoadAsync);
    partial void OnSelectedChanged(InvoiceItem? value) => SafeAsync(ShowAsync);

    private async Task LoadAsync()
    {
        var ticket = ++_ticket;
        // The upper bound is midnight after the To day, so the whole last day is covered; with
        // From = To = today the range runs from midnight today to midnight tomorrow, both
        // converted to UTC. A missing bound is passed as null, and at most 500 rows come back.
        var rows = await _sales.ListAsync(From?.Date.ToUniversalTime(), To?.Date.AddDays(1).ToUniversalTime(), Search, 500);
        // A newer load started while this one awaited, so these rows are stale.
        if (ticket != _ticket) return;

        Items.Clear();
        foreach (var r in rows)
            Items.Add(new InvoiceItem(r, Format.Local(r.AtUtc), Num.Money(r.Total),
                string.Join(" + ", r.Methods.Split(" + ").Select(m => Localization.Loc.T("pay.method." + m))),
                r.CustomerName ?? ""));
        Summary = Localization.Loc.F("inv2.summary", Items.Count, Num.Money(rows.Sum(r => r.Total)));
    }

    private async Task ShowAsync()
    {
        // Both are cleared first, so a cleared selection or a sale with no receipt leaves no
        // preview and nothing to reprint from an earlier sale.
        Preview = null;
        _receipt = null;
        if (Selected is not { } selected) return;

        var receipt = await _sales.ReceiptAsync(selected.Row.Id);
        // A sale selected while this one loaded owns the preview and the receipt now.
        if (receipt is null || selected != Selected) return;
        _receipt = receipt;

        var store = await _settings.GetStoreAsync();
        var hardware = await _hardware.GetAsync();
        if (selected != Selected) return;
        var visual = ReceiptLayout.Receipt(receipt, store, hardware, Currencies.Get(store.Currency));
        Preview = ReceiptLayout.Render(visual).Bitmap;
    }

    [RelayCommand]
    private Task ReprintAsync() => RunAsync(async () =>
    {
        // Nothing happens until ShowAsync has loaded a receipt for the selection. The receipt is
        // taken once, so a selection changed while printing doesn't change what is printed.
        if (_receipt is not { } receipt) return;
        var store = await _settings.GetStoreAsync();
        var hardware = await _hardware.GetAsync();

        var result = await _printer.PrintAsync(
            ReceiptLayout.Receipt(receipt, store, hardware, Currencies.Get(store.Currency)),
            receipt.Number + "-copy");
        // The audit entry is written before the result is checked, so failed reprints are recorded
        // too.
        await _audit.WriteAsync("receipt.reprinted", "Sale", receipt.Number);

        if (!result.Ok)
        {
            Error = Localization.Loc.T(result.ErrorKey) + (result.Detail is null ? "" : $" ({result.Detail})");
            return;
        }
        // When the result names a saved file, the message reports that file instead of a printed
        // copy.
        Info = result.SavedFile is null
            ? Localization.Loc.F("pay.reprinted", receipt.Number)
            : Localization.Loc.F("printer.savedFile", result.SavedFile);
    });
}
