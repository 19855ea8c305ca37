/*
 * Drives a supplier screen. LoadAsync fills Items from the service, filtered by Search, and shows
 * the total owed. Selecting a row copies it into the edit form and loads its statement for the
 * From–To range. The form saves suppliers and records payments through SupplierService, then
 * reloads. _editingId is the shared state that ties the form, payments and statement to one
 * supplier; while it is null the supplier is unsaved, so payment and statement loading do nothing.
 * BuildCsv turns the already formatted statement rows into CSV text, which SaveCsv writes to disk.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Application.Purchasing;
using IxneMex.Domain.Purchasing;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class SuppliersViewModel : ViewModelBase
{
    private readonly SupplierService _suppliers;

    public ObservableCollection<SupplierItem> Items { get; } = new();
    public ObservableCollection<StatementItem> Statement { get; } = new();
    /// <summary>
    /// Each Choice keeps the enum name as its value, which PayAsync turns back into the enum with
    /// Enum.Parse, so PayMethod must hold one of these names.
    /// </summary>
    public IReadOnlyList<Choice> MethodChoices { get; } = Enum.GetValues<SupplierPaymentMethod>()
        .Select(m => new Choice(m.ToString(), Loc.T($"spay.{m}"))).ToList();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private SupplierItem? _selected;

    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _formTitle = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _contactPerson = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _taxNo = "";
    [ObservableProperty] private string _terms = "0";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _isActive = true;

    [ObservableProperty] private string _payAmount = "";
    [ObservableProperty] private string _payMethod = "Cash";
    [ObservableProperty] private DateTime? _payDate = DateTime.Today;
    [ObservableProperty] private string _payReference = "";
    [ObservableProperty] private string? _payMessage;
    [ObservableProperty] private bool _payOk;

    [ObservableProperty] private DateTime? _from = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime? _to = DateTime.Today;
    [ObservableProperty] private string _opening = "";
    [ObservableProperty] private string _closing = "";
    [ObservableProperty] private bool _hasStatement;
    [ObservableProperty] private string _totalOwed = "";

    private int? _editingId;
    /// <summary>
    /// Counts list loads. Each LoadAsync takes the next number and drops its result if another load
    /// started while it awaited, so fast typing in Search shows only the newest list.
    /// </summary>
    private int _ticket;
    /// <summary>Set while LoadAsync picks the kept supplier again from the reloaded list.</summary>
    private bool _reselecting;

    public SuppliersViewModel(SupplierService suppliers)
    {
        _suppliers = suppliers;
        SafeAsync(LoadAsync);
    }

    private async Task LoadAsync()
    {
        var ticket = ++_ticket;
        var list = await _suppliers.ListAsync(Search, false);
        // For example, if loads 3 and 4 overlap, _ticket is already 4 when load 3 returns, so load
        // 3 leaves Items untouched.
        if (ticket != _ticket) return;

        // The selected id is kept before Clear so the same supplier can be picked again from the
        // new items; while it is picked again, OnSelectedChanged keeps the form and messages.
        var keep = Selected?.Row.Id;
        Items.Clear();
        foreach (var r in list)
            Items.Add(new SupplierItem(r, Num.Money(r.Balance),
                r.LastPurchase?.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) ?? "—",
                r.IsActive ? Loc.T("common.active") : Loc.T("common.inactive")));

        // Sums Balance over the listed rows only, so the total follows the current search.
        TotalOwed = Loc.F("sup.totalOwed", Num.Money(list.Sum(r => r.Balance)));
        _reselecting = true;
        if (keep is not null) Selected = Items.FirstOrDefault(i => i.Row.Id == keep);
        _reselecting = false;
    }

    partial void OnSearchChanged(string value) => SafeAsync(LoadAsync);

    partial void OnSelectedChanged(SupplierItem? value)
    {
        // A null selection, from New or from a reload that no longer finds the id, leaves the form
        // as it is.
        if (value is null) return;
        var r = value.Row;
        // A reload picking the same supplier again keeps the form's unsaved edits and the
        // messages; only the title follows the saved name.
        if (_reselecting) { FormTitle = r.Name; return; }

        _editingId = r.Id;
        FormTitle = r.Name;
        Name = r.Name;
        ContactPerson = r.ContactPerson ?? "";
        Phone = r.Phone ?? "";
        Email = r.Email ?? "";
        Address = r.Address ?? "";
        TaxNo = r.TaxNo ?? "";
        Terms = r.PaymentTermsDays.ToString();
        Notes = r.Notes ?? "";
        IsActive = r.IsActive;
        IsEditing = true;

        // Clears messages left over from the previously selected supplier.
        PayMessage = Info = Error = null;
        SafeAsync(LoadStatementAsync);
    }

    [RelayCommand]
    private void New()
    {
        // Selected is cleared first because OnSelectedChanged returns early on null. After that,
        // _editingId is reset so Save creates a supplier and payments are ignored.
        Selected = null;
        _editingId = null;
        FormTitle = Loc.T("sup.new");
        Name = ContactPerson = Phone = Email = Address = TaxNo = Notes = "";
        Terms = "0";
        IsActive = true;
        IsEditing = true;
        HasStatement = false;
        Statement.Clear();
        Info = Error = null;
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Terms is checked before the service is called; text such as "abc" shows an error and
        // nothing is saved.
        if (!int.TryParse(Terms, out var terms))
        {
            Error = Loc.T("err.supplier.terms"); return;
        }
        var result = await _suppliers.SaveAsync(new SupplierInput(
            _editingId, Name, ContactPerson, Phone, Email, Address, TaxNo, terms, Notes, IsActive));
        if (!result.Ok) { Error = Loc.T(result.ErrorKey!); return; }

        // Stores the saved id so that later saves and payments on a newly created supplier use it.
        _editingId = result.Value;
        await LoadAsync();
        Selected = Items.FirstOrDefault(i => i.Row.Id == result.Value);
        Info = Loc.T("common.saved");
    });

    [RelayCommand]
    private Task PayAsync() => SafeAsync(async () =>
    {
        PayMessage = null;
        // With no supplier being edited, the command returns silently.
        if (_editingId is not { } id) return;
        if (!Num.TryParse(PayAmount, out var amount))
        {
            PayOk = false; PayMessage = Loc.T("err.supplier.payAmount"); return;
        }

        // A null PayDate falls back to today, and DateOnly drops the time part.
        var result = await _suppliers.PayAsync(new SupplierPaymentInput(
            id, DateOnly.FromDateTime(PayDate ?? DateTime.Today), amount,
            Enum.Parse<SupplierPaymentMethod>(PayMethod), PayReference, null));

        PayOk = result.Ok;
        PayMessage = result.Ok ? Loc.F("sup.paid", Num.Money(amount)) : Loc.T(result.ErrorKey!);
        if (!result.Ok) return;

        // Both the list and the statement are reloaded because the payment changes the supplier's
        // balance and adds a statement row.
        PayAmount = PayReference = "";
        await LoadAsync();
        await LoadStatementAsync();
    });

    partial void OnFromChanged(DateTime? value) => SafeAsync(LoadStatementAsync);
    partial void OnToChanged(DateTime? value) => SafeAsync(LoadStatementAsync);

    private async Task LoadStatementAsync()
    {
        // A null From or To falls back to the same last-30-days range the fields start with.
        if (_editingId is not { } id) return;
        var stmt = await _suppliers.StatementAsync(
            id, DateOnly.FromDateTime(From ?? DateTime.Today.AddDays(-30)),
            DateOnly.FromDateTime(To ?? DateTime.Today));
        // Another supplier, or New, chosen while this loaded owns the statement now.
        if (_editingId != id) return;

        Statement.Clear();
        // When the service returns no statement, the statement panel is hidden.
        if (stmt is null) { HasStatement = false; return; }

        foreach (var r in stmt.Rows)
            Statement.Add(new StatementItem(
                r.Date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                Loc.T($"sup.kind.{r.Kind}"), r.Reference,
                string.Join(" ", new[] { r.Method is null ? null : Loc.T($"spay.{r.Method}"), r.Detail }.Where(s => !string.IsNullOrEmpty(s))),
                r.Debit == 0 ? "" : Num.Money(r.Debit),
                r.Credit == 0 ? "" : Num.Money(r.Credit),
                Num.Money(r.Balance)));

        Opening = Num.Money(stmt.Opening);
        Closing = Num.Money(stmt.Closing);
        HasStatement = true;
    }

    public string BuildCsv()
    {
        var sb = new StringBuilder();
        // The first line holds the supplier name, the opening label and the opening amount. The
        // header row below is written without Csv, so its labels go out as they are.
        sb.AppendLine(string.Join(",", Csv(Name), Csv(Loc.T("sup.opening")), Csv(Opening)));
        sb.AppendLine(string.Join(",",
            Loc.T("rc.date"), Loc.T("sup.kind"), Loc.T("sup.reference"), Loc.T("sup.detail"),
            Loc.T("sup.debit"), Loc.T("sup.credit"), Loc.T("sup.balance")));

        // Rows are exported from the strings already formatted for display, so the CSV matches the
        // screen, including blank debit and credit cells.
        foreach (var x in Statement)
            sb.AppendLine(string.Join(",", Csv(x.Date), Csv(x.Kind), Csv(x.Reference),
                Csv(x.Detail), Csv(x.Debit), Csv(x.Credit), Csv(x.Balance)));

        // Puts the closing label in the second column and the closing balance in the seventh,
        // under Balance.
        sb.AppendLine(string.Join(",", "", Csv(Loc.T("sup.closing")), "", "", "", "", Csv(Closing)));
        return sb.ToString();
    }

    private static string Csv(string s) => Application.Common.Csv.Cell(s);

    public void SaveCsv(string path)
    {
        // UTF8Encoding(true) writes a byte order mark, which lets readers such as spreadsheet
        // programs recognise the file as UTF-8; an existing file at the path is overwritten.
        File.WriteAllText(path, BuildCsv(), new UTF8Encoding(true));
        Info = Loc.F("sup.exported", Path.GetFileName(path));
    }
}
