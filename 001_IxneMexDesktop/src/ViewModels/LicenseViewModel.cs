/*
 * Backs the license screen. The constructor starts a load from LicenseService, and the activate
 * and remove commands call the service and then run the same load. That load is the one place that
 * rebuilds every status field and the till list, so the screen always reflects the service's
 * latest evaluation. Commands and the first load go through RunAsync, and results reach the user
 * through Error and Info.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Licensing;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>One row of the on-screen till list.</summary>
public sealed record TillLicenseItem(
    string Machine,
    string Customer,
    string Period,
    string State,
    bool ThisPc);

/// <summary>Shows this till's state, lets an installer activate the product, and lists every
/// licensed till.</summary>
public sealed partial class LicenseViewModel : ViewModelBase
{
    private const string VendorPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHV6j8P18CVFSGtXlhL3HiQ07X9ZB0VidXFoYfBKuctGeGJgQXaCnSJ91AG7hnwGO/a2nUh0WBuxU6muaOcRUYw==";

    private readonly LicenseService _license;

    public LicenseViewModel(LicenseService license)
    {
        _license = license;
        // The load is started without awaiting, so the screen can appear with empty fields until
        // the evaluation returns.
        _ = RunAsync(LoadAsync);
    }

    /// <summary>The one-line status.</summary>
    [ObservableProperty] private string _stateTitle = "";
    /// <summary>The days left or an action hint for the current state.</summary>
    [ObservableProperty] private string _stateDetail = "";

    [ObservableProperty] private bool _canSell;
    [ObservableProperty] private bool _hasLicense;

    [ObservableProperty] private string _customer = "";
    [ObservableProperty] private string _period = "";
    [ObservableProperty] private string _licenseId = "";

    /// <summary>The installer's key.</summary>
    [ObservableProperty] private string _key = "";

    /// <summary>This till's own machine code.</summary>
    public string MachineCode => _license.MachineCode;

    /// <summary>False while the product has no vendor public key.</summary>
    public bool KeysReady => VendorPublicKey.Length > 0;

    /// <summary>Every licensed till, this one included.</summary>
    public ObservableCollection<TillLicenseItem> Tills { get; } = new();

    [RelayCommand] private Task ActivateAsync() => RunAsync(async () =>
    {
        var r = await _license.ActivateAsync(Key);
        // On failure the key stays in the box so the installer can correct it, and nothing is
        // reloaded.
        if (!r.Ok) { Error = Loc.T(r.ErrorKey); return; }
        // The key is cleared and the screen reloaded before the success message is set, so the
        // message names a customer who is already shown.
        Key = "";
        await LoadAsync();
        // The non-null assertion relies on a successful activation always carrying the license
        // data.
        Info = Loc.F("lic.activated", r.Value!.Customer);
    });

    [RelayCommand] private Task RemoveAsync() => RunAsync(async () =>
    {
        var r = await _license.RemoveAsync();
        if (!Show(r)) return;
        await LoadAsync();
        Info = Loc.T("lic.removed");
    });

    [RelayCommand]
    private void CopyCode()
    {
        try
        {
            // The clipboard can throw COMException when another process holds it open, which is
            // reported as an error rather than left to crash the command.
            System.Windows.Clipboard.SetText(MachineCode);
            Info = Loc.T("lic.copied");
        }
        catch (System.Runtime.InteropServices.COMException) { Error = Loc.T("lic.copyFailed"); }
    }

    /// <summary>The date shown in the UI, dd-MM-yyyy.</summary>
    private static string Date(DateOnly d) => d.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

    private static string PeriodOf(LicenseData l) =>
        l.Lifetime ? Loc.T("lic.lifetime") : $"{Date(l.StartsOn)}  →  {Date(l.EndsOn)}";

    private async Task LoadAsync()
    {
        var ev = await _license.EvaluateAsync();
        CanSell = ev.CanSell;
        StateTitle = Loc.T($"lic.state.{ev.State}");
        // Active and grace states show days left. An expired license with an end date also shows
        // days left, while an expired lifetime license or a missing license falls through to the
        // per-state hint. For example, Expired with Lifetime false uses "lic.daysLeft", but
        // Expired with no license uses "lic.hint.Expired".
        StateDetail = ev.State is LicenseState.Valid or LicenseState.Expiring or LicenseState.Grace
            ? Loc.F("lic.daysLeft", ev.DaysLeft)
            : (ev.State == LicenseState.Expired && ev.License is { Lifetime: false } ? Loc.F("lic.daysLeft", ev.DaysLeft) : Loc.T($"lic.hint.{ev.State}"));

        HasLicense = ev.License != null;
        var l = ev.License;
        Customer = l == null ? "" : $"{l.Customer} · {l.Company}";
        Period = l == null ? "" : PeriodOf(l);
        LicenseId = l?.Id ?? "";

        // Each load starts the list from empty so that removed tills disappear.
        Tills.Clear();
        foreach (var t in await _license.ListAsync())
            Tills.Add(new TillLicenseItem(
                Machine:  t.MachineCode,
                Customer: t.License.Customer,
                Period:   PeriodOf(t.License),
                State:    Loc.T($"lic.state.{t.Evaluation.State}"),
                ThisPc:   MachineCodeEquals(t.MachineCode, MachineCode)));
    }

    /// <summary>
    /// Both codes are normalized before comparing, so two ways of writing the same code still mark
    /// this PC's row.
    /// </summary>
    private static bool MachineCodeEquals(string a, string b) =>
        IxneMex.Application.Licensing.MachineCode.Normalize(a) == IxneMex.Application.Licensing.MachineCode.Normalize(b);
}
