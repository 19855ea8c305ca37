/*
 * Holds the display items for role tiles and grouped permission checkboxes. A checkbox label is
 * looked up as "perm." plus its code, in the active language, each time it is read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Security;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>A role tile.</summary>
public sealed record RoleItem(RoleDetail Role, string Name, string Info);

/// <summary>One permission checkbox.</summary>
public sealed partial class PermissionItem : ObservableObject
{
    public string Code { get; }
    public string Text => Loc.T("perm." + Code);

    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private bool _isEnabled;

    public PermissionItem(string code)
    {
        Code = code;
        // The field is assigned directly, so construction raises no change notification. Each
        // checkbox starts out enabled.
        _isEnabled = true;
    }
}

/// <summary>One catalog group of permissions.</summary>
public sealed record PermissionGroup(string Title, IReadOnlyList<PermissionItem> Items);
