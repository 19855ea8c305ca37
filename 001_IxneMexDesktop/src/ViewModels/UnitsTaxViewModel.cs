/*
 * Backs the units-and-taxes admin screen: it loads units and tax rates from CatalogService into
 * two display lists, copies the selected row into editable form fields, and saves the form back.
 * Each side keeps its own record id. A null id means the next save creates a record, and selecting
 * a row or saving successfully sets it, so later saves update that record. After any successful
 * save both lists are reloaded. Loading and saving run through SafeAsync, so failures are logged
 * and shown in Error rather than thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Catalog;
using IxneMex.Application.Security;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>Units &amp; taxes administration.</summary>
public sealed partial class UnitsTaxViewModel : ViewModelBase
{
    private readonly CatalogService _catalog;
    private int? _unitId;
    private int? _taxId;
    /// <summary>
    /// Permission flags are read once in the constructor and keep that value for the life of the
    /// view model.
    /// </summary>
    public bool CanEditUnits { get; }
    public bool CanEditTax { get; }

    [ObservableProperty]
    private UnitItem? _selectedUnit;

    [ObservableProperty]
    private string _unitCode = "";

    [ObservableProperty]
    private string _unitAr = "";

    [ObservableProperty]
    private string _unitEn = "";

    [ObservableProperty]
    private bool _unitDecimal;

    [ObservableProperty]
    private string? _unitMessage;

    [ObservableProperty]
    private bool _unitOk;

    [ObservableProperty]
    private TaxItem? _selectedTax;

    [ObservableProperty]
    private string _taxAr = "";

    [ObservableProperty]
    private string _taxEn = "";

    [ObservableProperty]
    private string _taxPercent = "";

    [ObservableProperty]
    private bool _taxInclusive;

    [ObservableProperty]
    private bool _taxActive = true;

    [ObservableProperty]
    private string? _taxMessage;

    [ObservableProperty]
    private bool _taxOk;

    public ObservableCollection<UnitItem> Units { get; } = new();
    public ObservableCollection<TaxItem> Taxes { get; } = new();

    public UnitsTaxViewModel(CatalogService catalog, ISessionContext session)
    {
        _catalog = catalog;
        CanEditUnits = session.Has("products.manage");
        CanEditTax = session.Has("settings.manage");
        // The load starts without being awaited, so the constructor returns before the lists fill,
        // and a failed load still ends up in Error.
        _ = SafeAsync(LoadAsync);
    }

    private async Task LoadAsync()
    {
        // The language is read once per load, so display names follow the language that was active
        // at the last reload.
        bool ar = Loc.Instance.IsArabic;
        Units.Clear();
        foreach (var u in await _catalog.UnitsAsync())
        {
            string fraction = u.AllowsDecimal ? Loc.T("unit.decimal") : Loc.T("unit.whole");
            // Display text is the name in the current language, two spaces, then the code in
            // brackets; for example, the name Kilogram with the code KG gives "Kilogram  (KG)".
            Units.Add(new UnitItem(
                u, (ar ? u.NameAr : u.NameEn) + "  (" + u.Code + ")", fraction));
        }
        Taxes.Clear();
        foreach (var t in await _catalog.TaxRatesAsync())
        {
            // The type text is the inclusive or exclusive label, with the inactive label added
            // after a middle dot only for inactive rates.
            string type = (t.IsInclusive ? Loc.T("tax.inclusive") : Loc.T("tax.exclusive"))
                          + (t.IsActive ? "" : " · " + Loc.T("common.inactive"));
            Taxes.Add(new TaxItem(t, ar ? t.NameAr : t.NameEn, Num.Qty(t.Percent) + "%", type));
        }
    }

    [RelayCommand]
    private void NewUnit()
    {
        // Clearing the selection first does nothing to the fields, because OnSelectedUnitChanged
        // ignores null. The fields are then blanked and the id reset, so the next save creates a
        // unit.
        SelectedUnit = null;
        _unitId = null;
        UnitCode = UnitAr = UnitEn = "";
        UnitDecimal = false;
        UnitMessage = null;
    }

    [RelayCommand]
    private void NewTax()
    {
        SelectedTax = null;
        _taxId = null;
        TaxAr = TaxEn = TaxPercent = "";
        TaxInclusive = false;
        TaxActive = true;
        TaxMessage = null;
    }

    [RelayCommand]
    private Task SaveUnitAsync() => SafeAsync(async () =>
    {
        var r = await _catalog.SaveUnitAsync(new UnitInput(_unitId, UnitCode, UnitAr, UnitEn, UnitDecimal));
        UnitOk = r.Ok;
        UnitMessage = r.Ok ? Loc.T("common.saved") : Loc.T(r.ErrorKey);
        // Storing the returned id makes later saves of this form update the same unit instead of
        // adding another.
        if (r.Ok) { _unitId = r.Value; await LoadAsync(); }
    });

    [RelayCommand]
    private Task SaveTaxAsync() => SafeAsync(async () =>
    {
        // A percent that cannot be parsed stops the save before the service is called.
        if (!Num.TryParse(TaxPercent, out decimal pct))
        {
            TaxOk = false;
            TaxMessage = Loc.T("err.tax.percent");
            return;
        }
        var r = await _catalog.SaveTaxAsync(new TaxInput(_taxId, TaxAr, TaxEn, pct, TaxInclusive, TaxActive));
        TaxOk = r.Ok;
        TaxMessage = r.Ok ? Loc.T("common.saved") : Loc.T(r.ErrorKey);
        if (r.Ok) { _taxId = r.Value; await LoadAsync(); }
    });

    partial void OnSelectedUnitChanged(UnitItem? value)
    {
        // A null selection, as set by NewUnit, leaves the form fields as they are.
        if (value == null) return;
        _unitId = value.Row.Id;
        UnitCode = value.Row.Code;
        UnitAr = value.Row.NameAr;
        UnitEn = value.Row.NameEn;
        UnitDecimal = value.Row.AllowsDecimal;
        UnitMessage = null;
    }

    partial void OnSelectedTaxChanged(TaxItem? value)
    {
        if (value == null) return;
        _taxId = value.Row.Id;
        TaxAr = value.Row.NameAr;
        TaxEn = value.Row.NameEn;
        // The stored percent is turned back into editable text with Num.Qty, the same formatter
        // the list uses.
        TaxPercent = Num.Qty(value.Row.Percent);
        TaxInclusive = value.Row.IsInclusive;
        TaxActive = value.Row.IsActive;
        TaxMessage = null;
    }
}
