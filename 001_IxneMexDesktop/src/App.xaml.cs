/*
 * Starts the desktop app and its console backup mode, builds the service container, logs errors
 * and keeps a single running copy per session. OnStartup hooks the unhandled-error handler first,
 * then takes one of two paths: with --backup-if-due it builds the services, runs
 * ScheduledBackupAsync and exits with its code; otherwise it claims the named mutex, builds the
 * services, applies the "ar" localization and hands control to AppFlow. Services is the container
 * that every later lookup uses, so it must be set before ScheduledBackupAsync or AppFlow runs.
 * WriteLog is shared by the handler and the backup path.
 */
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using System.Security.Cryptography;
using IxneMex.Application.Licensing;
using IxneMex.Application.Security;
using IxneMex.Application.Platform;
using IxneMex.Desktop.Localization;
using IxneMex.Desktop.ViewModels;
using IxneMex.Infrastructure;
using IxneMex.Infrastructure.Backup;
using IxneMex.Infrastructure.Data;
using IxneMex.Infrastructure.Licensing;
using IxneMex.Application.Catalog;
using IxneMex.Application.Inventory;
using IxneMex.Application.Sales;
using IxneMex.Application.Expenses;
using IxneMex.Application.Reports;
using IxneMex.Desktop.Printing;
using IxneMex.Application.Purchasing;

namespace IxneMex.Desktop;

public partial class App
{
    /// <summary>
    /// Set by OnStartup on both paths; code that reads it earlier gets null.
    /// </summary>
    public static IServiceProvider Services { get; internal set; } = null!;

    /// <summary>
    /// Local logs folder: %LocalAppData%\MELVATRO\POS\logs. Written for runtime errors.
    /// Independent of NVP_DATA_ROOT.
    /// </summary>
    public static string LogFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MELVATRO", "POS", "logs");

    /// <summary>Entropy for DPAPI-protecting outbox documents at rest (see <see cref="SaleOutbox"/>).</summary>
    private static readonly byte[] OutboxEntropy = "IXNEMEX-outbox-v1"u8.ToArray();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Hooked before any other step so exceptions raised on the dispatcher later in startup are
        // logged and shown rather than ending the process.
        DispatcherUnhandledException += OnUnhandled;

        // console mode: take the scheduled backup without UI, then exit
        if (e.Args.Contains("--backup-if-due"))
        {
            Services = BuildServices();
            // The result becomes the process exit code, and no mutex is taken, so a backup run can
            // go ahead while the UI copy is open.
            Shutdown(await ScheduledBackupAsync());
            return;
        }

        _singleInstance = new Mutex(true, "Local\\MELVATRO.POS.SingleInstance", out var firstInstance);
        // With --restarted, the mutex still being held is taken to mean the old copy is closing,
        // so this copy waits for it instead of quitting at once.
        if (!firstInstance && e.Args.Contains("--restarted"))
        {
            // the previous instance is closing: give it a moment to release the mutex
            try { firstInstance = _singleInstance.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (AbandonedMutexException) { firstInstance = true; }
        }
        // Without the wait, or when 15 seconds pass, this copy reports the running one and exits.
        if (!firstInstance)
        {
            MessageBox.Show("NORVÉA POS is already running.", "NORVÉA POS", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        Services = BuildServices();
        Loc.Instance.Apply("ar");
        // Localization is applied before AppFlow starts so the first window already uses it.
        await Services.GetRequiredService<AppFlow>().StartAsync();
    }

    /// <summary>
    /// Console mode (<c>--backup-if-due</c>): no UI — if a connection is configured and the daily
    /// backup is due, take it; then exit 0/1 (2 when no connection is configured).
    /// </summary>
    internal static async Task<int> ScheduledBackupAsync()
    {
        try
        {
            // A connection from the environment takes precedence over the stored one; if Load
            // returns null, cfg stays null and the run returns 2.
            var cfg = ConnectionConfigStore.FromEnvironment()
                      ?? Services.GetRequiredService<ConnectionConfigStore>().Load()?.ToConnectionString();
            if (cfg is null) return 2; // first run: nothing to back up yet

            // The holder is a singleton, so setting it here is what points BackupService and the
            // context factory at this database.
            Services.GetRequiredService<ConnectionHolder>().ConnectionString = cfg;
            var backups = Services.GetRequiredService<BackupService>();
            // Not being due counts as success: 0 is returned and no backup is made.
            if (!await backups.IsDailyDueAsync()) return 0;

            var res = await backups.BackupAsync(Domain.Platform.BackupKind.Daily);
            // A failed result is logged with its error key and value, so a failure leaves a trace
            // in the log even though no window is shown.
            if (!res.Ok) WriteLog(new InvalidOperationException($"scheduled backup: {res.ErrorKey} {res.Value}"));
            return res.Ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            WriteLog(ex);
            return 1;
        }
    }

    /// <summary>DataRoot (<c>NVP_DATA_ROOT</c>): base folder for backup, license and outbox data; null = default location.</summary>
    private static string? DataRoot
    {
        // An empty variable counts as unset, so the default locations apply.
        get { var v = Environment.GetEnvironmentVariable("NVP_DATA_ROOT"); return string.IsNullOrEmpty(v) ? null : v; }
    }

    /// <summary>
    /// Services are singletons shared for the app's lifetime, while view models are transient, so
    /// each resolve gets a fresh instance. Factory lambdas run at first resolve, so DataRoot and
    /// MachineIdentity.Current() are read then, not at registration.
    /// </summary>
    internal static ServiceProvider BuildServices()
    {
        var s = new ServiceCollection();

        s.AddSingleton<IClock, SystemClock>();
        s.AddSingleton<ConnectionHolder>();
        s.AddSingleton<AppDbContextFactory>();
        // Forwards the interface to the same instance, so both registrations resolve to one shared
        // factory.
        s.AddSingleton<IAppDbContextFactory>(sp => sp.GetRequiredService<AppDbContextFactory>());
        s.AddSingleton<ConnectionConfigStore>(_ => new ConnectionConfigStore(null));
        s.AddSingleton<DatabaseInitializer>();
        s.AddSingleton<ISessionContext, SessionContext>();

        s.AddSingleton<AuditService>();
        s.AddSingleton<SetupService>();
        s.AddSingleton<AuthService>();
        s.AddSingleton<UserService>();
        s.AddSingleton<SettingsService>();
        s.AddSingleton<TerminalService>();
        s.AddSingleton<CatalogService>();
        s.AddSingleton<ProductService>();
        s.AddSingleton<StockLedger>();
        s.AddSingleton<InventoryService>();
        s.AddSingleton<StockCountService>();
        s.AddSingleton<PosSettingsService>();
        s.AddSingleton<PosCatalog>();
        s.AddSingleton<HeldSaleService>();
        s.AddSingleton<ApprovalService>();
        s.AddSingleton<ManagerCardService>();
        s.AddSingleton<AuthRulesService>();
        s.AddSingleton<ReturnService>();
        s.AddSingleton<ExpenseService>();
        s.AddSingleton<ReportService>();
        s.AddSingleton<RoleService>();
        s.AddSingleton<ShiftService>();
        s.AddSingleton<SaleService>();
        s.AddSingleton<CustomerService>();
        s.AddSingleton<HardwareSettingsService>();
        s.AddSingleton<ReceiptPrinter>();
        s.AddSingleton<SupplierService>();
        s.AddSingleton<PurchaseService>();
        // BackupService receives DataRoot as is, possibly null, whereas the license and outbox
        // registrations below substitute the common application data folder.
        s.AddSingleton<BackupService>(sp => new BackupService(
            sp.GetRequiredService<ConnectionHolder>(), sp.GetRequiredService<AppDbContextFactory>(),
            sp.GetRequiredService<ISessionContext>(), sp.GetRequiredService<AuditService>(),
            sp.GetRequiredService<IClock>(), sp.GetRequiredService<DatabaseInitializer>(),
            DataRoot));
        s.AddSingleton<BackupScheduler>();
        s.AddSingleton<LicenseService>(sp => new LicenseService(
            sp.GetRequiredService<IAppDbContextFactory>(), sp.GetRequiredService<ISessionContext>(),
            sp.GetRequiredService<AuditService>(), sp.GetRequiredService<IClock>(),
            MachineIdentity.Current(),
            DataRoot ?? Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "MELVATRO", "POS"),
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHV6j8P18CVFSGtXlhL3HiQ07X9ZB0VidXFoYfBKuctGeGJgQXaCnSJ91AG7hnwGO/a2nUh0WBuxU6muaOcRUYw=="));
        // Outbox files go in an Outbox subfolder of the data root. With machine scope, any account
        // on this machine can unprotect them but other machines cannot, and changing OutboxEntropy
        // would leave existing files unreadable.
        s.AddSingleton<SaleOutbox>(_ => new SaleOutbox(
            Path.Combine(DataRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELVATRO", "POS"), "Outbox"),
            protect: b => ProtectedData.Protect(b, OutboxEntropy, DataProtectionScope.LocalMachine),
            unprotect: b => ProtectedData.Unprotect(b, OutboxEntropy, DataProtectionScope.LocalMachine)));
        s.AddSingleton<OutboxSync>();
        s.AddSingleton<AppFlow>();

        s.AddTransient<ConnectionViewModel>();
        s.AddTransient<SetupViewModel>();
        s.AddTransient<LoginViewModel>();
        s.AddTransient<ShellViewModel>();
        s.AddTransient<DashboardViewModel>();
        s.AddTransient<EmployeesViewModel>();
        s.AddTransient<SettingsViewModel>();
        s.AddTransient<CategoriesViewModel>();
        s.AddTransient<ProductsViewModel>();
        s.AddTransient<ProductEditorViewModel>();
        s.AddTransient<InventoryViewModel>();
        s.AddTransient<AdjustViewModel>();
        s.AddTransient<CountSheetViewModel>();
        s.AddTransient<UnitsTaxViewModel>();
        s.AddTransient<PosOptionsViewModel>();
        s.AddTransient<CashierViewModel>();
        s.AddTransient<CustomersViewModel>();
        s.AddTransient<InvoicesViewModel>();
        s.AddTransient<ReturnsViewModel>();
        s.AddTransient<ExpensesViewModel>();
        s.AddTransient<ReportsViewModel>();
        s.AddTransient<RolesViewModel>();
        s.AddTransient<BackupViewModel>();
        s.AddTransient<LicenseViewModel>();
        s.AddTransient<HardwareViewModel>();
        s.AddTransient<SuppliersViewModel>();
        s.AddTransient<PurchasesViewModel>();
        s.AddTransient<PurchaseEditorViewModel>();

        return s.BuildServiceProvider();
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        WriteLog(e.Exception);
        MessageBox.Show(Loc.F("err.unexpected", e.Exception.Message), "NORVÉA POS", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the app running after the message is dismissed.
        e.Handled = true;
    }

    /// <summary>Write an error line into the daily log file under <see cref="LogFolder"/>.</summary>
    public static void WriteLog(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(LogFolder);
            // The local date in the name gives one file per day; an error at 14:05:09 is appended
            // as "[14:05:09] " plus the exception text, followed by a blank line.
            var file = Path.Combine(LogFolder, $"error-{DateTime.Now:yyyy-MM-dd}.log");
            File.AppendAllText(file, $"[{DateTime.Now:HH:mm:ss}] {ex}\n\n");
        }
        catch (IOException) { /* logging must never crash the app */ }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Stays null in console backup mode, which returns before the mutex is created.
    /// </summary>
    private Mutex? _singleInstance;

    protected override void OnExit(ExitEventArgs e)
    {
        // The null check covers the console path, where no mutex was created.
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
