/*
 * Loads the POS settings and the authorisation rules into editable text and toggle fields, then
 * writes them back on save. The constructor fetches settings first and rules second. Until that
 * finishes, the toggles show their default of true. Saving parses the text fields and stops with a
 * localised message at the first bad one. It stores settings before rules, so rules are written
 * only after the settings save succeeds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>POS ayarları + yetki onayı gerektiren işlem kuralları.</summary>
public sealed partial class PosOptionsViewModel : ViewModelBase
{
    private readonly PosSettingsService _service;
    private readonly AuthRulesService _rules;
    [ObservableProperty] private string _maxDiscount = "";
    [ObservableProperty] private string _prefixes = "";
    /// <summary>
    /// Holds a ScaleMode name, which must match a ModeChoices key because SaveAsync converts it
    /// with Enum.Parse.
    /// </summary>
    [ObservableProperty] private string _mode = "Weight";
    [ObservableProperty] private bool _ruleReturns = true;
    [ObservableProperty] private bool _ruleVoids = true;
    [ObservableProperty] private bool _rulePrice = true;
    [ObservableProperty] private bool _ruleDiscount = true;
    [ObservableProperty] private bool _ruleDrawer = true;
    [ObservableProperty] private bool _ok;
    public bool CanEdit { get; }

    public IReadOnlyList<Choice> ModeChoices { get; } =
    [
        new("Weight", Loc.T("posset.mode.weight")),
        new("Price", Loc.T("posset.mode.price")),
    ];

    public PosOptionsViewModel(PosSettingsService service, AuthRulesService rules, ISessionContext session)
    {
        _service = service;
        _rules = rules;
        // Read once when the view model is built, so a permission change while the screen is open
        // has no effect.
        CanEdit = session.Has("settings.manage");
        SafeAsync(async () =>
        {
            var s = await service.GetAsync();
            MaxDiscount = Num.Qty(s.MaxDiscountPercent);
            // Shown as a comma-separated list, which SaveAsync turns back into prefixes through
            // ParsePrefixes; that returns null for input it rejects.
            Prefixes = string.Join(", ", s.ScalePrefixes);
            Mode = s.ScaleMode.ToString();
            var r = await rules.GetAsync();
            (RuleReturns, RuleVoids, RulePrice, RuleDiscount, RuleDrawer) =
                (r.Returns, r.Voids, r.PriceChanges, r.LargeDiscounts, r.DrawerOpen);
        });
    }

    [RelayCommand]
    private Task SaveAsync() => SafeAsync(async () =>
    {
        Info = null;
        if (!Num.TryParse(MaxDiscount, out var maxD))
        {
            Ok = false;
            Info = Loc.T("err.pos.maxDiscount");
            return;
        }
        var prefixes = PosSettingsService.ParsePrefixes(Prefixes);
        if (prefixes is null)
        {
            Ok = false;
            Info = Loc.T("err.pos.prefixes");
            return;
        }
        var result = await _service.SaveAsync(
            new PosSettings(maxD, prefixes, System.Enum.Parse<ScaleMode>(Mode)));
        // If the settings fail to save, the rules are skipped and the settings error is shown. If
        // the rules fail, the settings already stored stay saved.
        if (result.Ok)
            result = await _rules.SaveAsync(new AuthRules(
                RuleReturns, RuleVoids, RulePrice, RuleDiscount, RuleDrawer));
        Ok = result.Ok;
        Info = result.Ok ? Loc.T("common.saved") : Loc.T(result.ErrorKey!);
    });
}
