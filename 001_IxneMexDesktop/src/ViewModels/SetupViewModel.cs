/*
 * Collects the store details and the first admin account, then submits both as one SetupRequest.
 * Choosing a language applies it to the whole interface right away. Completed is raised only when
 * Show accepts the service result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Platform;
using IxneMex.Domain.Common;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// معالج التهيئة الأولى: هوية المتجر (بما فيها حقوله الاختيارية) + إنشاء مدير. يُفعَّل مرة واحدة.
/// العملات رموز ثابتة (Currencies) غير قابلة للإدخال كحقل نصي حر.
/// </summary>
public sealed partial class SetupViewModel : ViewModelBase
{
    private SetupService _setup;

    public SetupViewModel(SetupService setup)
    {
        _setup = setup;
        // The constructor assigns backing fields directly, so no change notifications are raised
        // and OnLanguageChanged does not run here.
        _nameAr = ""; _nameEn = ""; _phone = ""; _address = "";
        _currency = Currencies.KWD.Code;
        // Starts from the language the interface is already using.
        _language = Loc.Instance.Language;
        _shareholderField = true;
        _adminFullName = ""; _adminUserName = "admin";
        CurrencyChoices = Currencies.All.Select(c => new Choice(c.Code, $"{c.Code} — {c.SymbolAr}")).ToList();
        LanguageChoices = [new Choice("ar", "العربية"), new Choice("en", "English")];
    }

    [ObservableProperty] private string _nameAr;
    [ObservableProperty] private string _nameEn;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private string _address;
    [ObservableProperty] private string _currency;
    [ObservableProperty] private string _language;
    [ObservableProperty] private bool _shareholderField;
    [ObservableProperty] private string _adminFullName;
    [ObservableProperty] private string _adminUserName;

    public string Password { get; set; } = "";
    public string Confirm { get; set; } = "";

    public IReadOnlyList<Choice> CurrencyChoices { get; }
    public IReadOnlyList<Choice> LanguageChoices { get; }

    /// <summary>
    /// Runs on every later change, so the wizard switches language while the user is still filling
    /// it in.
    /// </summary>
    partial void OnLanguageChanged(string value) => Loc.Instance.Apply(value);

    public event EventHandler Completed;

    [RelayCommand]
    private Task FinishAsync() => RunAsync(async () =>
    {
        var store = new StoreSettings(NameAr, NameEn, Phone, Address, Currency, Language, ShareholderField);
        var r = await _setup.CompleteAsync(new SetupRequest(store, AdminFullName, AdminUserName, Password, Confirm));
        // If Show returns false, Completed is not raised and the wizard stays open.
        if (Show(r)) Completed?.Invoke(this, EventArgs.Empty);
    });
}
