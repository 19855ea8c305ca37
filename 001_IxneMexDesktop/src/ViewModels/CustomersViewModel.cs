/*
 * Keeps a searchable customer list and an edit form in step. Changing the search text reloads the
 * list, and selecting a row copies that customer into the form fields. Saving sends the form to
 * CustomerService, then reloads the list and reselects the saved row. _editingId decides what the
 * save targets: it is null for a new customer and holds the customer's Id when editing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Common;
using IxneMex.Application.Sales;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>Customers / Müşteriler ekranı.</summary>
public sealed partial class CustomersViewModel : ViewModelBase
{
    private readonly CustomerService _customers;
    private int? _editingId;
    private int _ticket;

    public CustomersViewModel(CustomerService customers)
    {
        _customers = customers;
        SafeAsync(LoadAsync);
    }

    public ObservableCollection<CustomerListItem> Items { get; } = new();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private CustomerListItem? _selected;
    [ObservableProperty] private bool _isEditing;

    [ObservableProperty] private string _formTitle = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _shareholderNo = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _isActive = true;

    private async Task LoadAsync()
    {
        // Each load takes a new ticket. If a newer load starts while this one awaits, the ticket
        // no longer matches and these older results are dropped, so fast typing never shows stale
        // rows.
        var ticket = ++_ticket;
        var rows = await _customers.SearchAsync(Search, take: 200);
        if (ticket != _ticket) return;

        // Clearing Items drops the selection, so it is remembered by Id and restored only if that
        // customer is still in the new results.
        var keep = Selected?.Row.Id;
        Items.Clear();
        foreach (var r in rows)
            Items.Add(new CustomerListItem(r, Num.Money(r.Spent),
                r.IsActive ? Loc.T("common.active") : Loc.T("common.inactive")));
        if (keep is not null)
            Selected = Items.FirstOrDefault(i => i.Row.Id == keep);
    }

    [RelayCommand]
    private void New()
    {
        // This runs first because OnSelectedChanged returns early on null, so clearing the
        // selection leaves the blank form below intact.
        Selected = null;
        _editingId = null;
        FormTitle = Loc.T("cust.new");
        Name = Phone = ShareholderNo = Notes = "";
        IsActive = true;
        IsEditing = true;
        Error = Info = null;
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        var result = await _customers.SaveAsync(new CustomerInput(_editingId, Name, Phone,
            ShareholderNo, Notes, IsActive));
        if (!result.Ok) { Error = Loc.T(result.ErrorKey!); return; }
        // Keeping the returned Id means a second save of a just-created customer updates it rather
        // than creating another.
        _editingId = result.Value;
        await LoadAsync();
        Selected = Items.FirstOrDefault(i => i.Row.Id == result.Value);
        Info = Loc.T("common.saved");
    });

    partial void OnSearchChanged(string value) => SafeAsync(LoadAsync);

    partial void OnSelectedChanged(CustomerListItem? value)
    {
        // A null selection leaves the form as it is, so an edit in progress is not wiped.
        if (value is null) return;
        var r = value.Row;
        _editingId = r.Id;
        FormTitle = Loc.T("cust.edit");
        Name = r.Name;
        Phone = r.Phone ?? "";
        ShareholderNo = r.ShareholderNo ?? "";
        Notes = r.Notes ?? "";
        IsActive = r.IsActive;
        IsEditing = true;
        Error = Info = null;
    }
}
