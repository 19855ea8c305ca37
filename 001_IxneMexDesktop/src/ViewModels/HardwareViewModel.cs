/*
 * Edits receipt-printer settings: mode, printer name, paper width, drawer kick and Arabic and
 * English footers. The constructor lists installed printers, loads the stored settings, and sets
 * CanEdit from the "settings.manage" permission. Save, test page and drawer kick each report
 * through Ok and Info. The test page first saves the current values and prints only if that save
 * succeeds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Desktop.Localization;
using IxneMex.Desktop.Printing;
using System.Collections.ObjectModel;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class HardwareViewModel : ViewModelBase
{
    private readonly HardwareSettingsService _service;
    private readonly ReceiptPrinter _printer;
    private readonly SettingsService _settings;

    public bool CanEdit { get; }
    public IReadOnlyList<Choice> ModeChoices { get; } =
    [
        new("None", Loc.T("printer.mode.none")),
        new("EscPos", Loc.T("printer.mode.escpos")),
        new("Windows", Loc.T("printer.mode.windows")),
    ];
    public IReadOnlyList<Choice> PaperChoices { get; } = [new("80", "80 mm"), new("58", "58 mm")];
    public ObservableCollection<string> Printers { get; } = new();

    [ObservableProperty] private string _mode = "None";
    /// <summary>
    /// Left unset until the stored settings load.
    /// </summary>
    [ObservableProperty] private string _printerName;
    [ObservableProperty] private string _paper = "80";
    [ObservableProperty] private bool _kickDrawer = true;
    [ObservableProperty] private string _footerAr = "";
    [ObservableProperty] private string _footerEn = "";
    [ObservableProperty] private bool _ok;
    [ObservableProperty] private string _folderText = ReceiptPrinter.SimulationFolder;

    public HardwareViewModel(HardwareSettingsService service, ReceiptPrinter printer,
        SettingsService settings, ISessionContext session)
    {
        _service = service;
        _printer = printer;
        _settings = settings;
        CanEdit = session.Has("settings.manage");

        SafeAsync(async () =>
        {
            foreach (var p in ReceiptPrinter.InstalledPrinters()) Printers.Add(p);
            var h = await service.GetAsync();
            // Mode holds the enum name, which matches the ModeChoices keys, and Paper holds the
            // width as text, "80" or "58".
            Mode = h.Mode.ToString();
            PrinterName = h.PrinterName;
            Paper = h.PaperMm.ToString();
            KickDrawer = h.KickDrawer;
            FooterAr = h.FooterAr;
            FooterEn = h.FooterEn;
        });
    }

    /// <summary>
    /// Rebuilt from the fields on every read. Enum.Parse throws if Mode is not a PrinterMode name,
    /// and any Paper value other than "58" becomes 80.
    /// </summary>
    private HardwareSettings Current => new(
        Enum.Parse<PrinterMode>(Mode),
        PrinterName, Paper == "58" ? 58 : 80, KickDrawer, FooterAr, FooterEn);

    [RelayCommand]
    private Task SaveAsync() => SafeAsync(async () =>
    {
        var result = await _service.SaveAsync(Current);
        Ok = result.Ok;
        Info = result.Ok ? Loc.T("common.saved") : Loc.T(result.ErrorKey);
    });

    [RelayCommand]
    private Task TestAsync() => SafeAsync(async () =>
    {
        // The current values are saved before printing, so the test runs on the stored
        // configuration; if the save fails, its error is shown and nothing prints.
        var save = await _service.SaveAsync(Current);
        if (!save.Ok)
        {
            Ok = false;
            Info = Loc.T(save.ErrorKey);
            return;
        }
        var store = await _settings.GetStoreAsync();
        var result = await _printer.PrintAsync(ReceiptLayout.TestPage(store, Current), "test");
        Ok = result.Ok;
        Info = result.Ok
            ? (result.SavedFile is null ? Loc.T("printer.testSent") : Loc.F("printer.savedFile", result.SavedFile))
            : Loc.T(result.ErrorKey) + (result.Detail is null ? "" : $" ({result.Detail})");
    });

    [RelayCommand]
    private Task DrawerAsync() => SafeAsync(async () =>
    {
        var result = await _printer.KickDrawerAsync();
        Ok = result.Ok;
        Info = result.Ok ? Loc.T("pay.drawerOpened") :
            Loc.T(result.ErrorKey) + (result.Detail is null ? "" : $" ({result.Detail})");
        // The drawer opening is audited only after a successful kick.
        if (result.Ok) await _service.AuditDrawerAsync("test from settings", null);
    });
}
