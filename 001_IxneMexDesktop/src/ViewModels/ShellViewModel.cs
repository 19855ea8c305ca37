/*
 * Builds the main window's state for a point-of-sale shell: a navigation menu filtered by the
 * session's permissions, the current page, header texts for user, role, terminal, store and clock,
 * and a licence banner. Pages are created from the service container only when navigated to, while
 * the cashier item opens a separate window instead of a page. Store settings and licence state
 * load asynchronously after construction and refresh the bound properties when they arrive. A
 * language switch re-localizes menu items and header texts, and Detach must be called before the
 * view model is dropped so the language event stops holding it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using IxneMex.Application.Licensing;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Desktop.Localization;
using IxneMex.Desktop.Views;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase
{
    /// <summary>
    /// Kept for creating pages on demand and for optionally resolving LicenseService, which may be
    /// unregistered.
    /// </summary>
    private readonly IServiceProvider _sp;
    private readonly AuthService _auth;
    private readonly ISessionContext _session;
    private readonly SettingsService _settings;
    /// <summary>
    /// Stays null until LoadStoreAsync succeeds; while null, Refresh leaves StoreName unchanged.
    /// </summary>
    private StoreSettings? _store;

    [ObservableProperty] private ViewModelBase? _currentPage;
    [ObservableProperty] private ObservableCollection<NavSection> _sections = new();
    [ObservableProperty] private string _storeName = "";
    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _roleName = "";
    [ObservableProperty] private string _terminalText = "";
    [ObservableProperty] private string _clock = "";
    public string ServerText { get; }
    public string VersionText { get; } = "v" + typeof(ShellViewModel).Assembly.GetName().Version?.ToString(3);
    public event EventHandler? SignedOut;

    public ShellViewModel(IServiceProvider sp, AuthService auth, ISessionContext session,
        SettingsService settings, AppFlow flow)
    {
        _sp = sp; _auth = auth; _session = session; _settings = settings;
        ServerText = flow.ServerDescription ?? "";
        // The menu must exist before the first Navigate below, which assumes at least one section
        // with at least one item survives filtering, or indexing throws.
        BuildNavigation();
        Loc.Instance.LanguageChanged += OnLanguageChanged;
        Refresh();
        // Both loads are started without awaiting and catch their own errors, so the constructor
        // finishes and their results update the bindings later.
        LoadStoreAsync();
        LoadLicenseAsync();
        Navigate(Sections[0].Items[0]);
    }

    private void BuildNavigation()
    {
        // Each item's page factory comes from P, which yields null when the permission is missing;
        // the cashier item instead gets a launch action, present only with pos.sell.
        var all = new ObservableCollection<NavSection>
        {
            new("nav.main", new[] { new NavItem("dashboard", "\uE80F", "Royal", null, P<DashboardViewModel>()) }),
            new("nav.sales", new[]
            {
                new NavItem("pos", "\uE7BF", "Emerald", null, null,
                    _session.Has("pos.sell") ? OpenCashier : null),
                new NavItem("invoices", "\uE8A5", "Royal", null, P<InvoicesViewModel>("reports.view")),
                new NavItem("returns", "\uE7A7", "Crimson", null, P<ReturnsViewModel>("reports.view")),
            }),
            new("nav.catalog", new[]
            {
                new NavItem("products", "\uE8EC", "Gold", null,
                    _session.Has("products.manage") || _session.Has("stock.view")
                        ? new Func<ViewModelBase>(() => _sp.GetRequiredService<ProductsViewModel>()) : null),
                new NavItem("categories", "\uE8FD", "Orange", null, P<CategoriesViewModel>("products.manage")),
                new NavItem("inventory", "\uE7B8", "Teal", null, P<InventoryViewModel>("stock.view")),
            }),
            new("nav.partners", new[]
            {
                new NavItem("purchases", "\uE719", "Olive", null, P<PurchasesViewModel>("purchases.manage")),
                new NavItem("suppliers", "\uE806", "Royal", null, P<SuppliersViewModel>("purchases.manage")),
                new NavItem("customers", "\uE716", "Plum", null, P<CustomersViewModel>("pos.sell")),
            }),
            new("nav.admin", new[]
            {
                new NavItem("expenses", "\uE8C7", "Orange", null, P<ExpensesViewModel>("expenses.manage")),
                new NavItem("employees", "\uE77B", "Plum", null, P<EmployeesViewModel>("users.manage")),
                new NavItem("roles", "\uE8D7", "Crimson", null, P<RolesViewModel>("users.manage")),
                new NavItem("reports", "\uE9D2", "Teal", null, P<ReportsViewModel>("reports.view")),
                new NavItem("backup", "\uE753", "Navy", null, P<BackupViewModel>("backup.manage")),
                new NavItem("license", "\uE192", "Gold", null, P<LicenseViewModel>("settings.manage")),
                new NavItem("settings", "\uE713", "Royal", null, P<SettingsViewModel>()),
            }),
        };
        Sections = all;
        // Keeps only items reporting IsAvailable and drops sections left with no items, so the
        // user sees only what the session allows.
        Sections = new ObservableCollection<NavSection>(all
            .Select(s => new NavSection(s.TitleKey, s.Items.Where(i => i.IsAvailable).ToList()))
            .Where(s => s.Items.Count > 0));
    }

    /// <summary>Open the cashier screen in its own window once the licence allows selling.</summary>
    private async void OpenCashier()
    {
        // Only one cashier window is kept open; a second request brings the existing one to the
        // front.
        var existing = System.Windows.Application.Current.Windows.OfType<CashierWindow>().FirstOrDefault();
        if (existing != null) { existing.Activate(); return; }
        try
        {
            // The licence is re-evaluated on every open rather than trusting the banner loaded at
            // startup.
            if (!await CanSellAsync()) return;
            var cashier = _sp.GetRequiredService<CashierViewModel>();
            var window = new CashierWindow(cashier) { Owner = System.Windows.Application.Current.MainWindow };
            window.Show();
        }
        catch (Exception ex)
        {
            App.WriteLog(ex);
            // As an async void handler nothing awaits this, so failures are logged and shown here
            // rather than propagated.
            Error = Loc.F("err.unexpected", ex.Message);
        }
    }

    private async Task LoadStoreAsync()
    {
        // On failure _store keeps its old value, and Refresh still runs so the other header texts
        // update.
        try { _store = await _settings.GetStoreAsync(); }
        catch (Exception ex) { App.WriteLog(ex); }
        Refresh();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        foreach (var item in Sections.SelectMany(s => s.Items)) item.Relocalize();
        // Assigning a new collection raises the property change, making bindings re-read section
        // titles in the new language.
        Sections = new(Sections); // refresh titles
        Refresh();
    }

    private void Refresh()
    {
        var u = _session.User;
        UserName = u?.FullName ?? "";
        RoleName = u == null ? "" : (Loc.Instance.IsArabic ? u.RoleNameAr : u.RoleNameEn);
        TerminalText = Loc.F("shell.terminal", _session.TerminalCode);
        // Uses the name for the current language and falls back to the other; in Arabic with
        // NameAr empty and NameEn "Shop", StoreName becomes "Shop".
        if (_store != null)
            StoreName = Loc.Instance.IsArabic
                ? (_store.NameAr.Length > 0 ? _store.NameAr : _store.NameEn)
                : (_store.NameEn.Length > 0 ? _store.NameEn : _store.NameAr);
    }

    /// <summary>
    /// Meant to be called from outside on a timer; invariant culture keeps the format and digits
    /// the same in both languages.
    /// </summary>
    public void Tick() => Clock = DateTime.Now.ToString("dd-MM-yyyy  HH:mm",
        System.Globalization.CultureInfo.InvariantCulture);

    [RelayCommand]
    private void Navigate(NavItem? item)
    {
        // A launch action wins: it runs without changing the selection or CurrentPage.
        if (item?.Launch is { } launch) { launch(); return; }
        if (item?.Open == null) return;
        // Exactly the navigated item is marked selected; all others are cleared.
        foreach (var i in Sections.SelectMany(s => s.Items)) i.IsSelected = i == item;
        // Open runs on every navigation, so each visit asks the container for the page again.
        CurrentPage = item.Open();
    }

    [RelayCommand]
    private async Task ToggleLanguageAsync()
    {
        // The interface language switches first; if saving the preference fails it is only logged
        // and the switch stays.
        var lang = Loc.Instance.Toggle();
        try { await _auth.SetMyLanguageAsync(lang); }
        catch (Exception ex) { App.WriteLog(ex); }
    }

    [RelayCommand]
    private void Help()
    {
        var file = Loc.Instance.IsArabic ? "guide-ar.html" : "guide-en.html";
        // A copy beside the executable is preferred; otherwise the same file five folders up under
        // docs/guide is tried, and the first that exists is opened.
        var beside = Path.Combine(AppContext.BaseDirectory, "Guide", file);
        var devCopy = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "..", "..", "docs", "guide", file));
        var path = new[] { beside, devCopy }.FirstOrDefault(File.Exists);
        if (path == null) { Error = Loc.T("shell.helpMissing"); return; }
        try
        {
            // Shell execution lets the system open the HTML file with its default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.WriteLog(ex);
            Error = Loc.F("err.unexpected", ex.Message);
        }
    }

    [RelayCommand]
    private static void About() => new AboutWindow { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();

    [RelayCommand]
    private Task SignOutAsync() => RunAsync(async () =>
    {
        // Detaching before raising SignedOut means this instance no longer reacts to language
        // changes once the window is replaced.
        await _auth.SignOutAsync();
        Detach();
        SignedOut?.Invoke(this, EventArgs.Empty);
    });

    /// <summary>Unhooks from long-lived services so the old window can be collected at logout.</summary>
    public void Detach() => Loc.Instance.LanguageChanged -= OnLanguageChanged;

    // ---------------- licensing ----------------

    private LicenseService? License => _sp.GetService<LicenseService>();

    /// <summary>The banner under the title bar and whether selling is blocked.</summary>
    [ObservableProperty] private string? _licenseBanner;
    [ObservableProperty] private bool _licenseBad;

    /// <summary>
    /// Public so the banner can be refreshed later; with no LicenseService registered it leaves the
    /// banner untouched.
    /// </summary>
    public async Task LoadLicenseAsync()
    {
        try
        {
            var lic = License;
            if (lic == null) return;
            ShowLicense(await lic.EvaluateAsync());
        }
        catch (Exception ex) { App.WriteLog(ex); }
    }

    private void ShowLicense(LicenseEvaluation e)
    {
        LicenseBad = !e.CanSell;
        // Trial, Expiring and Grace texts include the remaining days, for example state Grace
        // formats key "lic.banner.Grace" with DaysLeft; any other non-Valid state uses its name as a
        // key without days.
        LicenseBanner = e.State switch
        {
            LicenseState.Valid => null, // nothing to warn about
            LicenseState.Trial => Loc.F("lic.banner.Trial", e.DaysLeft),
            LicenseState.Expiring or LicenseState.Grace => Loc.F($"lic.banner.{e.State}", e.DaysLeft),
            _ => Loc.T($"lic.banner.{e.State}"),
        };
    }

    [RelayCommand]
    private void OpenLicense()
    {
        // Searches only the filtered menu, so without settings.manage the licence item is absent
        // and nothing happens.
        var item = Sections.SelectMany(s => s.Items).FirstOrDefault(i => i.Key == "license");
        if (item is { IsAvailable: true }) Navigate(item);
    }

    /// <summary>Re-checks the licence and, if selling is blocked, opens the licence page for users allowed to manage it.</summary>
    private async Task<bool> CanSellAsync()
    {
        var lic = License;
        // Without a licensing service, selling is allowed.
        if (lic == null) return true; // no licensing service registered
        var eval = await lic.EvaluateAsync();
        ShowLicense(eval);
        if (eval.CanSell) return true;
        // Users allowed to manage the licence are taken to its page; others only see the updated
        // banner.
        if (_session.Has("settings.manage")) OpenLicense();
        return false;
    }

    // Building pages with DI gives the page (and its data views) the full service set.
    private Func<ViewModelBase> P<T>(string? permission = null) where T : ViewModelBase =>
        permission != null && !_session.Has(permission)
            ? null!
            : () => _sp.GetRequiredService<T>();
}
