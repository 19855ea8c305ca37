/*
 * Drives the inventory screen: alert tiles, a filtered stock list, a movement ledger and the list
 * of physical counts, each loaded through the application services into observable collections the
 * view binds to. The constructor fills the category choices and then loads alerts and stock; after
 * that, property-change hooks reload whichever list depends on the changed filter. Stock and
 * movement loads share the _ticket counter, so a slower, older request never overwrites newer
 * results. Adjusting stock and counting open modal windows, and the lists are reloaded after those
 * windows close.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using IxneMex.Application.Catalog;
using IxneMex.Application.Inventory;
using IxneMex.Application.Security;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Desktop.Views;
using IxneMex.Domain.Inventory;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// Inventory control center – stock balances, the movement ledger and
/// physical counts, with the three alert tiles on top (low stock, expiring,
/// expired) that answer "what needs my attention today".
/// </summary>
public sealed partial class InventoryViewModel : ViewModelBase
{
    private readonly IServiceProvider _sp;
    /// <summary>
    /// Bumped by every stock or movement load; a load writes its rows only if its ticket is still
    /// the latest.
    /// </summary>
    private int _ticket;

    /// <summary>
    /// Read once from the session at construction, so a permission change during the screen's
    /// lifetime is not picked up.
    /// </summary>
    public bool CanAdjust { get; }

    [ObservableProperty]
    private int _tab;

    /* ── Header ──────────────────────────────────────────────── */
    [ObservableProperty] private string _stockValue = "–";
    [ObservableProperty] private string _lowCount = "–";
    [ObservableProperty] private string _expiringCount = "–";
    [ObservableProperty] private string _expiredCount = "–";

    /* ── Stock tab ───────────────────────────────────────────── */
    [ObservableProperty] private string _search = "";
    /// <summary>
    /// Each value maps to query flags in LoadStockAsync; any unknown value behaves like "all".
    /// </summary>
    [ObservableProperty] private string _filter = "all";  // all|instock|low|expiring|expired
    [ObservableProperty] private string _categoryId = "";

    public ObservableCollection<StockItem>    Stock     { get; } = [];
    public ObservableCollection<Choice>       CategoryChoices { get; } = [];
    public IReadOnlyList<Choice> FilterChoices { get; } =
    [
        new("all",      Loc.T("inv.filter.all")),
        new("instock",  Loc.T("inv.filter.inStock")),
        new("low",      Loc.T("inv.filter.low")),
        new("expiring", Loc.T("inv.filter.expiring")),
        new("expired",  Loc.T("inv.filter.expired"))
    ];

    /* ── Movements tab ───────────────────────────────────────── */
    [ObservableProperty] private DateTime? _from = DateTime.Today.AddDays(-7);
    [ObservableProperty] private DateTime? _to   = DateTime.Today;
    /// <summary>
    /// Empty, or any text that does not parse as a MovementType, requests every type.
    /// </summary>
    [ObservableProperty] private string _movementType = "";  // MovementType name | ""

    public ObservableCollection<MovementItem> Movements { get; } = [];
    public IReadOnlyList<Choice> TypeChoices { get; } = [new("", Loc.T("inv.allTypes")),
        ..Enum.GetValues<MovementType>().Select(t => new Choice(t.ToString(), Loc.T($"mv.{t}")))];

    /* ── Counts tab ──────────────────────────────────────────── */
    [ObservableProperty] private string _countCategoryId = "";   // "" = all products
    [ObservableProperty] private string _countNote = "";
    public ObservableCollection<CountItem> Counts { get; } = [];

    [ObservableProperty] private string _footer = "";

    public InventoryViewModel(InventoryService inventory, StockCountService counts,
        CatalogService catalog, ISessionContext session, IServiceProvider sp)
    {
        _inventory = inventory;
        _counts = counts;
        _sp = sp;
        CanAdjust = session.Has("stock.adjust");
        RunAsync(async () =>
        {
            CategoryChoices.Add(new Choice("", Loc.T("prod.allCategories")));
            // Child categories are indented four spaces per depth level, so a depth-2 category
            // gets eight leading spaces.
            foreach (var c in await catalog.CategoriesAsync(false))
                CategoryChoices.Add(new Choice(c.Id.ToString(), new string(' ', c.Depth * 4) + (Loc.Instance.IsArabic ? c.NameAr : c.NameEn)));
            // Alerts load before stock so the tiles fill in first.
            await LoadAlertsAsync();
            await LoadStockAsync();
        });
    }

    private readonly InventoryService _inventory;
    private readonly StockCountService _counts;

    [RelayCommand]
    private Task RefreshAsync() => SafeAsync(async () =>
    {
        await LoadAlertsAsync();
        // Alerts always reload, but only the list of the active tab does; tab values other than 1
        // and 2 load stock.
        await (Tab switch { 1 => LoadMovementsAsync(), 2 => LoadCountsAsync(), _ => LoadStockAsync() });
    });

    /// <summary>Alert tiles jump to a prefiltered stock view.</summary>
    [RelayCommand]
    private void ShowFilter(string filter) { Tab = 0; Filter = filter; }

    partial void OnTabChanged(int value) => SafeAsync(value switch
    {
        1 => LoadMovementsAsync,
        2 => LoadCountsAsync,
        _ => LoadStockAsync
    });
    /// <summary>
    /// Search applies to the movements list on tab 1 and to stock everywhere else, including the
    /// counts tab.
    /// </summary>
    partial void OnSearchChanged(string value) => SafeAsync(Tab == 1 ? LoadMovementsAsync : LoadStockAsync);
    partial void OnFilterChanged(string value) => SafeAsync(LoadStockAsync);
    partial void OnCategoryIdChanged(string value) => SafeAsync(LoadStockAsync);
    partial void OnFromChanged(DateTime? value) => SafeAsync(LoadMovementsAsync);
    partial void OnToChanged(DateTime? value) => SafeAsync(LoadMovementsAsync);
    partial void OnMovementTypeChanged(string value) => SafeAsync(LoadMovementsAsync);

    private async Task LoadAlertsAsync()
    {
        var a = await _inventory.AlertsAsync();
        StockValue = Num.Money(a.StockValue);
        LowCount = a.LowStock.ToString();
        ExpiringCount = a.ExpiringSoon.ToString();
        ExpiredCount = a.Expired.ToString();
    }

    /// <summary>
    /// Prefers the name in the current UI language and falls back to the other one when it is
    /// empty. For example, an Arabic UI with an empty Arabic name and an English name of "Milk"
    /// shows "Milk".
    /// </summary>
    private string Name(string ar, string en) => Loc.Instance.IsArabic ? (ar.Length > 0 ? ar : en) : (en.Length > 0 ? en : ar);

    private async Task LoadStockAsync()
    {
        // Captured before awaiting so a newer load started meanwhile makes this one return without
        // touching Stock.
        var ticket = ++_ticket;
        var query = new StockQuery(
            Search,
            int.TryParse(CategoryId, out var cid) ? cid : null,
            Filter == "low",
            Filter switch { "expiring" => InventoryService.ExpiryWarningDays, "expired" => -1, _ => null },
            Filter == "instock",
            500);
        var rows = await _inventory.BalancesAsync(query);
        if (ticket != _ticket) return;

        Stock.Clear();
        foreach (var r in rows)
        {
            // Expired takes precedence over expiring, and expiring over low, giving ranks 3, 2, 1
            // and 0. Low needs a positive MinStock: MinStock 5 with OnHand 5 is low, but MinStock
            // 0 is never low.
            var (state, rank) = r is { IsExpired: true } ? (Loc.T("inv.state.expired"), 3)
                : r.ExpiresSoon ? (Loc.T("inv.state.expiring"), 2)
                : r is { MinStock: > 0, OnHand: var oh } && oh <= r.MinStock ? (Loc.T("inv.state.low"), 1)
                : ("", 0);
            Stock.Add(new StockItem(r, Name(r.NameAr, r.NameEn),
                r.VariantText ?? "", r.BatchNo ?? "",
                r.Expiry?.ToString("dd-MM-yyyy") ?? "",
                Num.Qty(r.OnHand) + " " + r.UnitCode, Num.Money(r.Value),
                state, rank));
        }
        Footer = Loc.F("inv.rows", Stock.Count);
    }

    private async Task LoadMovementsAsync()
    {
        var ticket = ++_ticket;
        // From is taken at midnight of its day, read as local time and converted to UTC.
        var f = From?.Date.ToUniversalTime();
        // One day is added so the whole To day is included. A To of the 10th gives an upper bound
        // of midnight starting the 11th.
        var t = To?.Date.AddDays(1).ToUniversalTime();
        var rows = await _inventory.MovementsAsync(null, f, t,
            Enum.TryParse<MovementType>(MovementType, out var mt) ? mt : null, 1000);
        if (ticket != _ticket) return;

        // Search is applied locally, only to the rows already fetched. A row matches when its name
        // contains the text or its SKU starts with it, ignoring case.
        var find = Search.Trim();
        Movements.Clear();
        foreach (var m in rows)
        {
            var nm = Name(m.NameAr, m.NameEn);
            if (find.Length > 0 && !nm.Contains(find, StringComparison.OrdinalIgnoreCase)
                && !m.Sku.StartsWith(find, StringComparison.OrdinalIgnoreCase)) continue;
            // Only the non-empty parts are joined, so no separators are left dangling.
            var context = string.Join("  ·  ", new[] { m.Sku, m.VariantText, m.BatchNo, m.Serial, m.DocumentRef }
                .Where(x => !string.IsNullOrEmpty(x)));
            Movements.Add(new MovementItem(Format.Local(m.AtUtc), nm, context,
                (m.Qty > 0 ? "+" : "") + Num.Qty(m.Qty), m.Qty > 0,
                Loc.T($"mv.{m.Type}"), m.Reason ?? "", m.UserName));
        }
        Footer = Loc.F("inv.rows", Movements.Count);
    }

    private async Task LoadCountsAsync()
    {
        // Does not use the ticket, so overlapping count loads are not guarded against stale
        // results.
        var rows = await _counts.ListAsync();
        Counts.Clear();
        foreach (var c in rows)
            Counts.Add(new CountItem(c, Format.Local(c.CreatedAtUtc),
                (Loc.Instance.IsArabic ? c.CategoryAr : c.CategoryEn) ?? Loc.T("inv.allProducts"),
                Loc.T($"count.status.{c.Status}"), $"{c.Counted} / {c.Lines}"));
        Footer = Loc.F("inv.rows", Counts.Count);
    }

    /* ── Actions ─────────────────────────────────────────────── */

    [RelayCommand]
    private async Task AdjustAsync()
    {
        // Also guards against the command being invoked without the permission.
        if (!CanAdjust) return;
        var vm = _sp.GetRequiredService<AdjustViewModel>();
        new AdjustWindow(vm) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
        // ShowDialog blocks until the window closes; the screen refreshes only if the dialog
        // reports a change.
        if (vm.ChangedSomething) await RefreshAsync();
    }

    [RelayCommand]
    private Task StartCountAsync() => RunAsync(async () =>
    {
        // An empty or non-numeric category id starts a count over all products.
        int? cid = int.TryParse(CountCategoryId, out var c) ? c : null;
        var r = await _counts.StartAsync(cid, CountNote);
        // On failure the note is kept so the user can retry.
        if (!r.Ok) { Error = Loc.T(r.ErrorKey); return; }
        CountNote = "";
        await LoadCountsAsync();
        // Opens the new count by its returned id; if it is not in the reloaded list,
        // OpenCountAsync receives null and does nothing.
        await OpenCountAsync(Counts.FirstOrDefault(x => x.Row.Id == r.Value));
    });

    [RelayCommand]
    private async Task OpenCountAsync(CountItem? item)
    {
        if (item is null) return;
        var vm = _sp.GetRequiredService<CountSheetViewModel>();
        // The sheet is loaded before the modal window is shown.
        await vm.LoadAsync(item.Row);
        new CountSheetWindow(vm) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
        await LoadCountsAsync();
        // Alerts are reloaded too, since finishing a count can change stock levels.
        await LoadAlertsAsync();
    }
}
