/*
 * Drives the staff-account admin page: it fills a role list and a user list from UserService, plus
 * a form that either creates a user or edits the selected one. Picking a row copies that user into
 * the form, stores its id in _editingId and loads its cards. Saving, password reset and card
 * registration all act on that id. Passwords and card PINs are plain properties the view writes
 * into, and the ClearPasswords and ClearPins events ask the view to wipe them. A card read is a
 * cancellable wait on the PcscCardReader, tracked through _cardWait so that only the latest read
 * clears the busy flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Security;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>Admin page for Employees — the user accounts and their roles.</summary>
public sealed partial class EmployeesViewModel : ViewModelBase
{
    private readonly UserService _users;
    private readonly ManagerCardService _cards;
    // Bound inputs.
    [ObservableProperty] private EmployeeRow? _selected;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNew;
    [ObservableProperty] private string _formTitle = "";
    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _fullName = "";
    /// <summary>
    /// Holds the role id as text to match the Choice values; Input parses it back and gives 0 when
    /// it is null or not a number.
    /// </summary>
    [ObservableProperty] private string? _roleId;
    /// <summary>
    /// An empty string stands for the store default, and Input turns it into null.
    /// </summary>
    [ObservableProperty] private string _language = "";
    [ObservableProperty] private bool _isActive = true;
    /// <summary>What the UI is asked to clear after a save, so secrets don't linger in the fields.</summary>
    public event EventHandler? ClearPasswords;
    /// <summary>What the UI is asked to clear after a card action, so no PIN lingers.</summary>
    public event EventHandler? ClearPins;

    /// <summary>
    /// These are not observable, so the view pushes typed values in; SaveAsync and
    /// ResetPasswordAsync read them.
    /// </summary>
    public string Password { get; set; } = "";
    public string Confirm { get; set; } = "";
    public ObservableCollection<EmployeeRow> Rows { get; } = new();

    public ObservableCollection<Choice> RoleChoices { get; } = new();

    /// <summary>Applies to the login screen and the menus once the user signs in.</summary>
    public IReadOnlyList<Choice> LanguageChoices { get; } =
    [
        new(""   , Loc.T("common.storeDefault")),
        new("ar" , "العربية"),
        new("en" , "English"),
    ];

    /// <summary>A card replaces the manager PIN, so its administration lives with the
    /// account — each card logs this user in.</summary>
    public ObservableCollection<CardItem> Cards { get; } = new();
    [ObservableProperty] private string _cardUid = "";
    [ObservableProperty] private string _cardLabel = "";
    public string CardPin { get; set; } = "";
    public string CardConfirm { get; set; } = "";
    [ObservableProperty] private bool _readingCard;
    /// <summary>
    /// Token source of the newest card wait; each read replaces it, and ResetCardForm cancels it.
    /// </summary>
    private CancellationTokenSource? _cardWait;

    public EmployeesViewModel(UserService users, ManagerCardService cards)
    {
        _users = users;
        _cards = cards;
        // Starts the first load through RunAsync without awaiting it.
        RunAsync(LoadAsync);
    }

    private async Task LoadAsync()
    {
        // Roles are fetched once per view model, so later reloads only refresh the user rows and
        // the role picker keeps the language of the first load.
        if (RoleChoices.Count == 0)
            foreach (var r in await _users.RolesAsync())
                RoleChoices.Add(new Choice(r.Id.ToString(),
                    Loc.Instance.IsArabic ? r.NameAr : r.NameEn));

        // The selected id is kept because Rows.Clear drops the old row objects; after the reload
        // the same user is looked up again, and Selected becomes null if that user is gone.
        var keep = Selected?.User.Id;
        Rows.Clear();
        foreach (var u in await _users.ListAsync())
        {
            // Inactive takes precedence over locked, so a user who is both deactivated and locked
            // shows as inactive.
            var state = !u.IsActive ? Loc.T("common.inactive")
                      : u.IsLocked  ? Loc.T("user.locked")
                      : Loc.T("common.active");
            Rows.Add(new EmployeeRow(u,
                Loc.Instance.IsArabic ? u.RoleNameAr : u.RoleNameEn,
                state,
                u.LastLoginUtc is null ? Loc.T("common.never") : Controls.Format.Local(u.LastLoginUtc),
                u.IsActive));
        }
        if (keep is not null) Selected = Rows.FirstOrDefault(r => r.User.Id == keep);
    }

    /// <summary>Stops waiting for a card and clears what was read — the reader was left
    /// waiting otherwise, and a UID from one action must not land in the next.</summary>
    private void ResetCardForm()
    {
        _cardWait?.Cancel();
        ReadingCard = false;
        CardUid = "";
        CardLabel = "";
        ClearPins?.Invoke(this, EventArgs.Empty);
    }

    private async Task LoadCardsAsync()
    {
        Cards.Clear();
        if (_editingId is not { } id) return;
        foreach (var c in await _cards.ListAsync(id))
        {
            // The same precedence applies to cards: revoked wins over locked.
            var state = !c.IsActive ? Loc.F("card.revokedOn", Controls.Format.Local(c.RevokedAtUtc))
                      : c.IsLocked  ? Loc.T("card.locked")
                      : Loc.T("common.active");
            // A label of "Front desk" gives "Front desk  ·  <issued time>  ·  <issuer>"; an empty
            // label is replaced by the card.noLabel text.
            var caption = (c.Label.Length > 0 ? c.Label : Loc.T("card.noLabel"))
                        + "  ·  " + Controls.Format.Local(c.IssuedAtUtc) + "  ·  " + c.IssuedBy;
            Cards.Add(new CardItem(c, caption, state, c.IsActive));
        }
    }

    [RelayCommand]
    private async Task ReadCardAsync()
    {
        Error = null;
        Info = null;
        // On anything other than Windows the command stops here, before the PcscCardReader is
        // touched.
        if (!OperatingSystem.IsWindows() || Hardware.PcscCardReader.Readers().Count == 0)
        {
            Error = Loc.T("card.noReader");
            return;
        }
        // A second press cancels the earlier wait so that only one read is listening, and the
        // local cts identifies this particular read.
        _cardWait?.Cancel();
        var cts = _cardWait = new();
        ReadingCard = true;
        try
        {
            // A null uid means the 20-second wait ran out, unless this read was cancelled, in
            // which case no error is shown.
            var uid = await Hardware.PcscCardReader.WaitForUidAsync(TimeSpan.FromSeconds(20), cts.Token);
            if (uid is not null)
                CardUid = uid;
            else if (!cts.IsCancellationRequested)
                Error = Loc.T("card.timeout");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { App.WriteLog(ex); Error = Loc.F("err.unexpected", ex.Message); }
        finally
        {
            // If a newer read has already replaced _cardWait, this one leaves ReadingCard alone,
            // so the flag stays true while the newer wait runs.
            if (ReferenceEquals(_cardWait, cts)) ReadingCard = false;
        }
    }

    [RelayCommand]
    private Task RegisterCardAsync() => RunAsync(async () =>
    {
        // A new, unsaved user has no id to attach a card to, so the command does nothing.
        if (_editingId is not { } id) return;
        var r = await _cards.RegisterAsync(id, CardUid, CardPin, CardConfirm, CardLabel);
        if (!r.Ok) { Error = Loc.T(r.ErrorKey); return; }

        ResetCardForm();          // only after it saved — on an error the card still shows
        await LoadCardsAsync();
        Info = Loc.T("card.registered");
    });

    [RelayCommand]
    private Task RevokeCardAsync(CardItem? card) => RunAsync(async () =>
    {
        // CanRevoke is built from the card's IsActive, so cards that are already revoked are
        // ignored.
        if (card is null || !card.CanRevoke) return;
        var r = await _cards.RevokeAsync(card.Row.Id);
        // A false result from Show ends the command before the list is reloaded.
        if (!Show(r, "card.revoked")) return;
        await LoadCardsAsync();
        Info = Loc.T("card.revoked");
    });

    [RelayCommand]
    private void New()
    {
        Selected = null;
        // With no id, the card and reset-password commands do nothing until a saved user is
        // selected.
        _editingId = null;
        IsNew = true;
        IsEditing = true;
        FormTitle = Loc.T("emp.new");
        UserName = "";
        FullName = "";
        // Defaults to the first role, or to null if the roles have not loaded yet.
        RoleId = RoleChoices.FirstOrDefault()?.Value;
        IsActive = true;
        Language = "";
        Error = null;
        Info = null;
        ClearPasswords?.Invoke(this, EventArgs.Empty);
        // The previous user's cards and a UID read for them don't carry over to the new user.
        ResetCardForm();
        Cards.Clear();
    }

    [RelayCommand]
    private void Cancel()
    {
        ResetCardForm();
        Cards.Clear();
        IsEditing = false;
        Selected = null;
        Error = null;
    }

    /// <summary>
    /// For example, RoleId "3" with Language "" gives role 3 and a null language, while a null
    /// RoleId gives role 0.
    /// </summary>
    private UserInput Input => new(UserName, FullName,
        int.TryParse(RoleId, out var r) ? r : 0, IsActive, Language.Length == 0 ? null : Language);

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        if (IsNew)
        {
            var r = await _users.CreateAsync(Input, Password, Confirm);
            if (!r.Ok) { Error = Loc.T(r.ErrorKey); return; }
            ClearPasswords?.Invoke(this, EventArgs.Empty);
            await LoadAsync();
            // r.Value is the new user's id, and selecting its row switches the form into edit mode
            // for that user.
            Selected = Rows.FirstOrDefault(x => x.User.Id == r.Value);
            Info = Loc.T("common.saved");
        }
        else if (_editingId is { } id)
        {
            var r = await _users.UpdateAsync(id, Input);
            if (!Show(r, "common.saved")) return;
            await LoadAsync();
            Info = Loc.T("common.saved");
        }
    });

    [RelayCommand]
    private Task ResetPasswordAsync() => RunAsync(async () =>
    {
        if (_editingId is not { } id) return;
        var r = await _users.ResetPasswordAsync(id, Password, Confirm);
        // On failure the typed passwords stay in the fields; they are cleared only after a
        // successful reset.
        if (!Show(r, "emp.resetDone"))
            return;
        ClearPasswords?.Invoke(this, EventArgs.Empty);
        await LoadAsync();
        Info = Loc.T("emp.resetDone");
    });

    partial void OnSelectedChanged(EmployeeRow? value)
    {
        // A null selection, as set by New or Cancel, returns early and leaves the form as that
        // caller set it.
        if (value is null) return;
        var u = value.User;
        _editingId = u.Id;
        IsNew = false;
        IsEditing = true;
        FormTitle = Loc.T("emp.edit");
        UserName = u.UserName;
        FullName = u.FullName;
        RoleId = u.RoleId.ToString();
        IsActive = u.IsActive;
        Language = u.PreferredLanguage ?? "";
        Error = null;
        Info = null;
        ClearPasswords?.Invoke(this, EventArgs.Empty);
        // Resetting the card form keeps a UID read for the previous user from being registered to
        // this one.
        ResetCardForm();
        SafeAsync(LoadCardsAsync);
    }

    /// <summary>
    /// Id of the user shown in the form; it is null while a new user is being created.
    /// </summary>
    private int? _editingId;
}
