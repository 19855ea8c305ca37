/*
 * Backs the sign-in screen. The terminal text is set at once, and the store name arrives after a
 * background settings load. Refresh rebuilds both texts after that load and again on every
 * language change. A successful sign-in only raises SignedIn and leaves navigation to whoever
 * subscribes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>The sign-in screen.</summary>
public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly AuthService _auth;
    private StoreSettings? _store;
    private readonly EventHandler _onLanguageChanged;

    public LoginViewModel(AuthService auth, SettingsService settings, ISessionContext session)
    {
        _auth = auth;
        TerminalText = Loc.F("login.terminal", session.TerminalCode);
        // Language changes re-run Refresh so the terminal and store texts follow the new language.
        _onLanguageChanged = (_, _) => Refresh(session);
        Loc.Instance.LanguageChanged += _onLanguageChanged;
        _ = LoadAsync(settings, session);
    }

    /// <summary>Unhooks from the language service so the closed sign-in window can be collected.</summary>
    public void Detach() => Loc.Instance.LanguageChanged -= _onLanguageChanged;

    private async Task LoadAsync(SettingsService settings, ISessionContext session)
    {
        // A failed store load is only logged. _store then stays null and Refresh leaves StoreName
        // empty.
        try { _store = await settings.GetStoreAsync(); }
        catch (Exception ex) { App.WriteLog(ex); }
        Refresh(session);
    }

    private void Refresh(ISessionContext session)
    {
        TerminalText = Loc.F("login.terminal", session.TerminalCode);
        if (_store is null) return;
        // The name in the current language is used, falling back to the other language when that
        // name is empty.
        StoreName = Loc.Instance.IsArabic
            ? (_store.NameAr.Length > 0 ? _store.NameAr : _store.NameEn)
            : (_store.NameEn.Length > 0 ? _store.NameEn : _store.NameAr);
    }

    /// <summary>Raised once a user signs in.</summary>
    public event EventHandler? SignedIn;

    [ObservableProperty] private string _userName = "";
    /// <summary>
    /// This is a plain property with no change notification, so its value only arrives when the
    /// view writes it.
    /// </summary>
    public string Password { get; set; } = "";

    [ObservableProperty] private string _storeName = "";
    [ObservableProperty] private string _terminalText = "";

    [RelayCommand]
    private static void ToggleLanguage() => Loc.Instance.Toggle();

    [RelayCommand]
    private Task SignInAsync() => RunAsync(async () =>
    {
        var r = await _auth.SignInAsync(UserName, Password);
        if (!r.Ok)
        {
            Error = Loc.T(r.ErrorKey);
            return;
        }
        // This is reached only when the sign-in result is Ok.
        SignedIn?.Invoke(this, EventArgs.Empty);
    });
}
