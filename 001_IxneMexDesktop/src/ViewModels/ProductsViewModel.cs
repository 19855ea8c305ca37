/*
 * Holds the product list behind the catalogue screen. Each filter property reloads the list when
 * it changes, but search text first waits for 250 ms without typing. Every load sends one query to
 * the product service, drops the result if a newer load has started, and turns each row into
 * display strings for the current language. The editor opens only when CanEdit is set, and the
 * list reloads only when the dialog is confirmed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using IxneMex.Application.Catalog;
using IxneMex.Application.Security;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Domain.Catalog;

namespace IxneMex.Desktop.ViewModels;

/// <summary>One line: row + display strings. Avoids a converter per column.</summary>
public sealed record ProductItem(ProductRow Row, string Name, string Category, string Price, string Stock, string TypeText, bool IsLow);

public sealed partial class ProductsViewModel : ViewModelBase
{
    private readonly ProductService _products;
    private readonly IServiceProvider _sp;

    public ObservableCollection<ProductItem> Items { get; } = new();
    public ObservableCollection<Choice> CategoryChoices { get; } = new();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _categoryId = "";
    [ObservableProperty] private bool _lowOnly;
    [ObservableProperty] private bool _activeOnly;
    [ObservableProperty] private ProductItem? _selected;
    [ObservableProperty] private string _countText = "";

    public bool CanEdit { get; }

    public ProductsViewModel(ProductService products, CatalogService catalog, ISessionContext session, IServiceProvider sp)
    {
        _products = products;
        _sp = sp;
        // Read once at construction, so a permission change during the session has no effect until
        // the view model is rebuilt.
        CanEdit = session.Has("products.manage");

        RunAsync(async () =>
        {
            // The empty id stands for all categories: int.TryParse fails on it in LoadAsync, so
            // the query gets a null category.
            CategoryChoices.Add(new Choice("", Loc.T("prod.allCategories")));
            // Children are indented four spaces per depth level, so a Depth 2 category gets eight
            // leading spaces in the dropdown.
            foreach (var c in await catalog.CategoriesAsync(false))
                CategoryChoices.Add(new Choice(c.Id.ToString(), new string(' ', c.Depth * 4) + (Loc.Instance.IsArabic ? c.NameAr : c.NameEn)));
            await LoadAsync();
        });
    }

    partial void OnSearchChanged(string value) => Debounce();
    partial void OnCategoryIdChanged(string value) => ReloadAsync();
    partial void OnLowOnlyChanged(bool value) => ReloadAsync();
    partial void OnActiveOnlyChanged(bool value) => ReloadAsync();

    /// <summary>Waits for a pause in typing instead of searching on every keystroke.</summary>
    private CancellationTokenSource? _searchDelay;
    private async void Debounce()
    {
        _searchDelay?.Cancel();
        // Each call cancels the previous delay, so only the last keystroke in a burst reaches
        // ReloadAsync; the cancelled calls return quietly.
        var cts = _searchDelay = new CancellationTokenSource();
        try { await Task.Delay(250, cts.Token); }
        catch (TaskCanceledException) { return; }
        await ReloadAsync();
    }

    private Task ReloadAsync() => SafeAsync(LoadAsync);

    /// <summary>Monotonic so only the last request wins.</summary>
    private int _loadTicket;
    private async Task LoadAsync()
    {
        // If load 1 is still waiting when a filter change starts load 2, _loadTicket becomes 2 and
        // load 1's rows are discarded at the check below.
        var ticket = ++_loadTicket;
        var rows = await _products.SearchAsync(new ProductQuery(
            Search, int.TryParse(CategoryId, out var c) ? c : null, ActiveOnly, LowOnly, 300));
        if (ticket != _loadTicket) return;

        Items.Clear();
        foreach (var r in rows)
        {
            var ar = Loc.Instance.IsArabic;
            var tags = new List<string>();
            if (r.IsWeighed) tags.Add(Loc.T("prod.weighed"));
            if (r.Tracking == TrackingType.Serial) tags.Add(Loc.T("prod.serial"));
            if (r.Tracking == TrackingType.Batch) tags.Add(Loc.T("prod.batch"));
            if (r.VariantCount > 0) tags.Add(Loc.F("prod.variantsN", r.VariantCount));
            if (!r.TrackStock) tags.Add(Loc.T("prod.noStock"));

            // The name falls back to the other language when the preferred one is empty, and Stock
            // shows a dash for products that don't track stock.
            Items.Add(new ProductItem(r,
                Name: ar ? (r.NameAr.Length > 0 ? r.NameAr : r.NameEn) : (r.NameEn.Length > 0 ? r.NameEn : r.NameAr),
                Category: (ar ? r.CategoryAr : r.CategoryEn) ?? "",
                Price: Num.Money(r.Price),
                Stock: r.TrackStock ? $"{Num.Qty(r.OnHand)} {r.UnitCode}" : "—",
                TypeText: string.Join(" · ", tags),
                IsLow: r.IsLow));
        }
        // Counts the rows actually shown, so it reflects the 300-row request and not the full
        // catalogue.
        CountText = Loc.F("prod.count", Items.Count);
    }

    /// <summary>Opens the editor as a modal over a fresh VM; the list reloads when it is confirmed.</summary>
    [RelayCommand] private Task NewAsync() => OpenEditorAsync(null);
    /// <summary>
    /// An explicit item wins over Selected; when both are null the id is null and the editor opens
    /// as for a new product.
    /// </summary>
    [RelayCommand] private Task EditAsync(ProductItem? item) => OpenEditorAsync((item ?? Selected)?.Row.Id);

    private async Task OpenEditorAsync(int? id)
    {
        if (!CanEdit) return;
        var vm = _sp.GetRequiredService<ProductEditorViewModel>();
        // Awaited before the window is built, so the dialog opens with its data already loaded.
        await vm.LoadAsync(id);
        var dlg = new Views.ProductEditorWindow(vm) { Owner = System.Windows.Application.Current.MainWindow };
        // Returns only after the dialog closes; cancelling or closing without confirming leaves
        // the list as it was.
        if (dlg.ShowDialog() == true) await ReloadAsync();
    }
}
