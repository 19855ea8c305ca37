/*
 * Loads the store's settings when the screen opens, lets the user edit and save them, and changes
 * the signed-in user's own password. The store fields start at fixed defaults and are overwritten
 * once the background load in the constructor finishes. Saving packs all seven store fields into
 * one StoreSettings and passes the result to Show. The password change does not go through
 * RunAsync. It clears its own message pair, reports through PasswordError or PasswordInfo, and on
 * success raises ClearPasswords so the view can empty its input boxes.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Common;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// شاشة الإعدادات: هوية المتجر (مع حقوله الاختيارية) وتغيير كلمة المرور.
/// تعرض/تحفظ بإطار العملات المدعومة (Currencies).
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly SettingsService _settings;
    private readonly AuthService _auth;

    public UnitsTaxViewModel UnitsTax { get; }
    public PosOptionsViewModel PosOptions { get; }
    public HardwareViewModel Hardware { get; }

    public SettingsViewModel(SettingsService settings, AuthService auth, ISessionContext session,
        UnitsTaxViewModel unitsTax, PosOptionsViewModel posOptions, HardwareViewModel hardware)
    {
        _settings = settings;
        _auth = auth;
        UnitsTax = unitsTax;
        PosOptions = posOptions;
        Hardware = hardware;
        // Read once at construction, so a permission change during the session does not update it.
        CanEditStore = session.Has("settings.manage");
        // The load task is discarded. Until it completes, the field defaults (KWD, "ar", true)
        // stay on screen.
        _ = RunAsync(async () =>
        {
            var s = await settings.GetStoreAsync();
            NameAr = s.NameAr; NameEn = s.NameEn; Phone = s.Phone;
            Address = s.Address; Currency = s.Currency; Language = s.DefaultLanguage;
            ShareholderField = s.ShareholderField;
        });
    }

    [ObservableProperty] private string _nameAr = "";
    [ObservableProperty] private string _nameEn = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _currency = Currencies.KWD.Code;
    [ObservableProperty] private string _language = "ar";
    [ObservableProperty] private bool _shareholderField = true;
    /// <summary>
    /// Each Value is a currency code, the same string held in Currency.
    /// </summary>
    public IReadOnlyList<Choice> CurrencyChoices { get; } =
        Currencies.All.Select(c => new Choice(c.Code, $"{c.Code} — {c.SymbolAr}")).ToList();
    public IReadOnlyList<Choice> LanguageChoices { get; } =
        [new Choice("ar", "العربية"), new Choice("en", "English")];

    public bool CanEditStore { get; }

    [RelayCommand]
    private Task SaveStoreAsync() => RunAsync(async () =>
    {
        // The argument order must match the StoreSettings constructor, which the setup wizard
        // fills in the same order.
        Show(await _settings.SaveStoreAsync(new StoreSettings(NameAr, NameEn, Phone, Address,
            Currency, Language, ShareholderField)), "common.saved");
    });

    // كلمة المرور
    [ObservableProperty] private string _passwordError;
    [ObservableProperty] private string _passwordInfo;
    /// <summary>
    /// These are plain properties with no change notification, so clearing them here would not
    /// update the view. ClearPasswords exists for that.
    /// </summary>
    public string CurrentPassword { get; set; } = "";
    public string NewPassword { get; set; } = "";
    public string ConfirmPassword { get; set; } = "";

    /// <summary>يطلب من الواجهة مسح حقول كلمة المرور بعد النجاح.</summary>
    public event EventHandler ClearPasswords;

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        // Both messages are reset first so that a result from an earlier attempt does not stay
        // visible.
        PasswordError = null;
        PasswordInfo = null;
        try
        {
            // The service checks all three values and reports failure through r.ErrorKey rather
            // than by throwing.
            var r = await _auth.ChangeOwnPasswordAsync(CurrentPassword, NewPassword, ConfirmPassword);
            if (r.Ok)
            {
                PasswordInfo = Loc.T("set.passwordChanged");
                ClearPasswords?.Invoke(this, EventArgs.Empty);
            }
            else PasswordError = Loc.T(r.ErrorKey);
        }
        catch (Exception exception)
        {
            // The exception is logged, then its message is shown inside the localized
            // unexpected-error text.
            App.WriteLog(exception);
            PasswordError = Loc.F("err.unexpected", exception.Message);
        }
    }
}

/// <summary>زوج قيمة/نص لواجهة الاختيار.</summary>
public sealed record Choice(string Value, string Text);
