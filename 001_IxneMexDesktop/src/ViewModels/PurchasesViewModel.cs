/*
 * Shows supplier purchases filtered by status and search text, and opens a modal editor for one.
 * Construction and every change to Status or Search start LoadAsync, which rebuilds Items and
 * Summary. A shared _ticket counter means only the newest overlapping load is applied. Opening
 * resolves a fresh editor, loads it, shows it modally, then reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using IxneMex.Application.Purchasing;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Desktop.Views;
using IxneMex.Domain.Purchasing;

namespace IxneMex.Desktop.ViewModels;

public sealed record PurchaseItem (PurchaseRow Row, string Date, string Total, string Status);

/// <summary>Lista de compras.</summary>
public sealed partial class PurchasesViewModel : ViewModelBase
{
    private readonly PurchaseService _purchases;
    private readonly IServiceProvider _sp;
    /// <summary>
    /// Increments on each load, and a load whose number is no longer current drops its results.
    /// </summary>
    private int _ticket;

    public ObservableCollection<PurchaseItem> Items { get; } = new();

    /// <summary>
    /// The first choice has an empty key, which fails enum parsing in LoadAsync, so every status is
    /// listed.
    /// </summary>
    public IReadOnlyList<Choice> StatusChoices { get; } = new[] { new Choice("", Loc.T("pur.allStatuses")) }
        .Concat(Enum.GetValues<PurchaseStatus>().Select((s) => new Choice(s.ToString(), Loc.T($"pur.status.{s}"))))
        .ToList();
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private PurchaseItem? _selected;
    [ObservableProperty] private string _summary = "";

    public PurchasesViewModel(PurchaseService purchases, IServiceProvider sp)
    { _purchases = purchases; _sp = sp; _ = SafeAsync(LoadAsync); }

    [RelayCommand] private Task NewAsync() => OpenAsync(null);

    [RelayCommand]
    private Task OpenItemAsync(PurchaseItem? item)
    {
        // A command parameter wins over the current selection, and with neither the editor opens a
        // new purchase.
        return OpenAsync((item ?? Selected)?.Row.Id);
    }

    partial void OnStatusChanged(string value) => _ = SafeAsync(LoadAsync);
    partial void OnSearchChanged(string value) => _ = SafeAsync(LoadAsync);

    private async Task LoadAsync()
    {
        int ticket = ++_ticket;
        PurchaseStatus? st = Enum.TryParse<PurchaseStatus>(Status, out PurchaseStatus s) ? s : null;
        IReadOnlyList<PurchaseRow> rows = await _purchases.ListAsync(status: st, text: Search);
        // A later load began during the await: typing two characters starts tickets 1 and 2, and
        // ticket 1 stops here.
        if (ticket != _ticket) return;
        Items.Clear();
        foreach (PurchaseRow r in rows)
            Items.Add(new PurchaseItem(r, r.InvoiceDate.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture),
                Num.Money(r.Total), Loc.T($"pur.status.{r.Status}")));
        // The count covers all listed rows, but the money sum includes only received ones.
        Summary = Loc.F("pur.summary", rows.Count, Num.Money(rows.Where((r) => r.Status == PurchaseStatus.Received).Sum((r) => r.Total)));
    }

    private async Task OpenAsync(int? id)
    {
        PurchaseEditorViewModel vm = _sp.GetRequiredService<PurchaseEditorViewModel>();
        await vm.LoadAsync(id);
        new PurchaseEditorWindow(vm) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
        // Reloads after the dialog closes, whatever its outcome.
        await SafeAsync(LoadAsync);
    }
}
