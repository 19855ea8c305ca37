/*
 * Backs the role editor screen. It loads roles from the role service into a list, fills the edit
 * form and permission checkboxes when a role is selected, and sends the ticked codes back on save.
 * Selection drives the form, so code that reloads clears Selected first and reselects afterwards
 * to refill it. Locked roles disable every checkbox and block tick-all. System roles get CanDelete
 * false.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Common;
using IxneMex.Application.Sales;
using IxneMex.Application.Security;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>Create / edit a permission role. The permission list is grouped for display;
/// "all" applies to every checkbox in every group.</summary>
public sealed partial class RolesViewModel : ViewModelBase
{
    private readonly RoleService _roles;

    public IReadOnlyList<PermissionGroup> Groups { get; }
    /// <summary>
    /// Flattens every group's items, so setting IsChecked through All changes the same checkboxes
    /// that Groups shows.
    /// </summary>
    private IEnumerable<PermissionItem> All => Groups.SelectMany(g => g.Items);

    public ObservableCollection<RoleItem> Roles { get; } = new();
    [ObservableProperty] private RoleItem? _selected;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _formTitle = "";
    [ObservableProperty] private string _nameAr = "";
    [ObservableProperty] private string _nameEn = "";
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private bool _canDelete;

    public RolesViewModel(RoleService roles)
    {
        _roles = roles;
        Groups = RoleService.Groups
            .Select(g => new PermissionGroup(Loc.T($"perm.group.{g.Group}"),
                g.Keys.Select(c => new PermissionItem(c)).ToList()))
            .ToList();
        // Loading starts from the constructor without being awaited.
        RunAsync(LoadAsync);
    }

    private async Task LoadAsync()
    {
        // The list is rebuilt with new items, so the selected role is remembered by id and looked
        // up again afterwards.
        var keep = Selected?.Role.Id;
        Roles.Clear();
        foreach (var d in await _roles.ListAsync())
            Roles.Add(new RoleItem(d, Loc.Instance.IsArabic ? d.NameAr : d.NameEn,
                Loc.F("role.info", d.Users, d.Permissions.Count) + (d.IsSystem ? "  ·  " + Loc.T("role.system") : "")));
        // If that id is gone, FirstOrDefault gives null and the form keeps its current contents.
        if (keep is not null) Selected = Roles.FirstOrDefault(r => r.Role.Id == keep);
    }

    [RelayCommand]
    private void New()
    {
        // A null selection makes OnSelectedChanged return early, so the form is reset here by
        // hand.
        Selected = null;
        IsEditing = true;
        FormTitle = Loc.T("role.new");
        NameAr = NameEn = ""; IsLocked = false; CanDelete = false;
        foreach (var p in All) { p.IsChecked = false; p.IsEnabled = true; }
        Error = Info = null;
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // A null id means a new role. The id of the saved role comes back in r.Value.
        var r = await _roles.SaveAsync(new RoleInput(Selected?.Role.Id, NameAr, NameEn,
            All.Where(p => p.IsChecked).Select(p => p.Code).ToList()));
        if (!r.Ok) { Error = Loc.T(r.ErrorKey); return; }
        // Cleared so LoadAsync reselects nothing by the old id. The saved role is then chosen by
        // the returned id, which is the only id a new role has.
        Selected = null;
        await LoadAsync();
        Selected = Roles.FirstOrDefault(x => x.Role.Id == r.Value);
        Info = Loc.T("role.saved");
    });

    [RelayCommand]
    private Task DeleteAsync() => RunAsync(async () =>
    {
        if (Selected is null) return;
        if (!Show(await _roles.DeleteAsync(Selected.Role.Id))) return;
        Selected = null;
        IsEditing = false;
        await LoadAsync();
        Info = Loc.T("role.deleted");
    });

    [RelayCommand]
    private void SetAll(string? on) { if (IsLocked) return; foreach (var p in All) p.IsChecked = on == "1"; }

    partial void OnSelectedChanged(RoleItem? value)
    {
        if (value is null) return;
        var d = value.Role;
        IsEditing = true;
        FormTitle = Loc.F("role.edit", value.Name);
        NameAr = d.NameAr; NameEn = d.NameEn; IsLocked = d.IsLocked;
        CanDelete = !d.IsSystem;
        // Each box is ticked when its code is in the role's permissions, and every box is disabled
        // for a locked role.
        foreach (var p in All) { p.IsChecked = d.Permissions.Contains(p.Code); p.IsEnabled = !d.IsLocked; }
        Error = Info = null;
    }
}

/// <summary>One row of the customer screen's list.</summary>
public sealed record CustomerListItem(CustomerRow Row, string Spent, string Status);
