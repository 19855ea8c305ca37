/*
 * Runs the expenses page by loading categories, active employees and the expense list once, then
 * reloading the list whenever a filter changes. The constructor starts that first load, and every
 * later reload goes through LoadAsync, whose ticket lets only the newest query refresh the grid,
 * summary and selection. The save, cancel and category commands each call the service, show its
 * error key on failure, and reload before setting the message. The message comes last because
 * changing Selected clears Error, Info and CancelReason.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Expenses;
using IxneMex.Application.Security;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Domain.Expenses;
using IxneMex.Domain.Purchasing;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// Business expenses — the page a store owner uses to record what the shop
/// spent and on what. Cancelled expenses stay in the list with their number.
/// </summary>
public sealed partial class ExpensesViewModel : ViewModelBase
{
    private readonly ExpenseService _expenses;
    private readonly UserService _users;
    private int _ticket;

    public ExpensesViewModel(ExpenseService expenses, UserService users)
    {
        _expenses = expenses;
        _users = users;
        // Not awaited, so the constructor returns at once. Categories load first so the form and
        // filter have entries before the expense list is queried, and the empty-id entry is added
        // first so it heads the employee list.
        _ = RunAsync(async () =>
        {
            await LoadCategoriesAsync();
            EmployeeChoices.Add(new Choice("", Loc.T("exp.noEmployee")));
            var loaded = await _users.ListAsync();
            foreach (var u in loaded.Where(u => u.IsActive))
                EmployeeChoices.Add(new Choice(
                    u.Id.ToString(CultureInfo.InvariantCulture), u.FullName));
            await LoadAsync();
        });
    }

    /// <summary>Arabic name in Arabic mode, otherwise the English one (falling
    /// back to Arabic when it is empty).</summary>
    private static string Name(string ar, string en) =>
        Loc.Instance.IsArabic ? ar : en.Length > 0 ? en : ar;

    // ---- Filter ----------------------------------------------------------

    public ObservableCollection<ExpenseItem> Items { get; } = new();

    /// <summary>Category filter: id is the category id (or empty for "all").</summary>
    public ObservableCollection<Choice> CategoryFilter { get; } = new();

    /// <summary>Categories in the expense form — inactive ones are retired.</summary>
    public ObservableCollection<Choice> CategoryChoices { get; } = new();

    public ObservableCollection<Choice> EmployeeChoices { get; } = new();
    /// <summary>
    /// Values are enum member names, so Enum.Parse in SaveAsync can turn the picked value back into
    /// the enum.
    /// </summary>
    public IReadOnlyList<Choice> MethodChoices { get; } = Enum.GetValues<SupplierPaymentMethod>()
        .Select(m => new Choice(m.ToString(), Loc.T($"spay.{m}"))).ToList();
    public ObservableCollection<ExpenseCategoryItem> CategoryList { get; } = new();

    [ObservableProperty] private DateTime? _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _to = DateTime.Today;
    [ObservableProperty] private string _filterCategory = "";
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _summary = "";

    /// <summary>
    /// All four filters reload the list through the same LoadAsync.
    /// </summary>
    partial void OnFromChanged(DateTime? value) => SafeAsync(LoadAsync);
    partial void OnToChanged(DateTime? value) => SafeAsync(LoadAsync);
    partial void OnFilterCategoryChanged(string value) => SafeAsync(LoadAsync);
    partial void OnSearchChanged(string value) => SafeAsync(LoadAsync);

    /// <summary>
    /// The grid, the summary and the picked row are one unit — <see cref="_ticket"/>
    /// throws away a slower earlier query so it cannot overwrite a later one.
    /// </summary>
    private async Task LoadAsync()
    {
        // Without both dates nothing is queried and the grid keeps its previous rows.
        if (From is null || To is null) return;
        // The ticket is taken before the await. Example: queries 1 and 2 start, and 1 returns
        // last; its ticket 1 no longer equals _ticket 2, so its rows are dropped.
        var ticket = ++_ticket;
        // The "all" entry has an empty value, which fails to parse and so sends no category
        // filter.
        int? category = int.TryParse(FilterCategory, out var cid) ? cid : null;
        var rows = await _expenses.ListAsync(
            DateOnly.FromDateTime(From.Value), DateOnly.FromDateTime(To.Value),
            category, Search, includeCancelled: true);
        if (ticket != _ticket) return;
        // The selection is remembered by id because Clear removes the old item objects.
        var keep = Selected?.Row.Id;
        Items.Clear();
        foreach (var r in rows)
        {
            var cancelled = r.Status == ExpenseStatus.Cancelled;
            Items.Add(new ExpenseItem(r, r.SpentOn.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                Name(r.CategoryAr, r.CategoryEn), Loc.T($"spay.{r.Method}"),
                Num.Money(r.Amount),
                cancelled ? Loc.T("exp.cancelled") : "", cancelled));
        }
        var active = rows.Where(r => r.Status == ExpenseStatus.Finalized).ToList();
        // Only active rows are counted and summed; the last argument counts every other row.
        // Example: 5 rows with 4 active totalling 300 give 4, Money(300) and 1.
        Summary = Loc.F("exp.summary", active.Count, Num.Money(active.Sum(r => r.Amount)),
            rows.Count - active.Count);
        // If the kept row is no longer in the results, FirstOrDefault sets Selected to null.
        if (keep is not null) Selected =
            Items.FirstOrDefault(i => i.Row.Id == keep);
    }

    // ---- Form ------------------------------------------------------------

    [ObservableProperty] private ExpenseItem? _selected;
    [ObservableProperty] private DateTime? _spentOn = DateTime.Today;
    [ObservableProperty] private string? _categoryId;
    [ObservableProperty] private string _amount = "";
    [ObservableProperty] private string _method = SupplierPaymentMethod.Cash.ToString();
    [ObservableProperty] private string _reference = "";
    [ObservableProperty] private string _payee = "";
    [ObservableProperty] private string _employeeId = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string? _attachmentPath;
    [ObservableProperty] private string _attachmentText = "";
    [ObservableProperty] private string _cancelReason = "";

    partial void OnSelectedChanged(ExpenseItem? value)
    {
        // Clears the reason so text typed for one expense is not sent when cancelling another.
        CancelReason = "";
        Error = null;
        Info = null;
    }

    /// <summary>Picks a file for the voucher slot. Only the name is kept for the
    /// UI — the bytes are read at save time.</summary>
    public void UseAttachment(string? path)
    {
        AttachmentPath = path;
        AttachmentText = path is null ? "" : Path.GetFileName(path);
    }

    [RelayCommand]
    private void ClearAttachment() => UseAttachment(null);

    [RelayCommand] private Task SaveAsync() => RunAsync(async () =>
    {
        // Checks run in this order, and the first failure sets Error and stops before anything is
        // read or saved.
        if (!Num.TryParse(Amount, out var amount)) { Error = Loc.T("err.expense.amount"); return; }
        if (!int.TryParse(CategoryId, out var cat)) { Error = Loc.T("err.expense.category"); return; }
        if (SpentOn is null) { Error = Loc.T("err.expense.date"); return; }
        ExpenseFile? file = null;
        if (AttachmentPath is { } path)
        {
            var info = new FileInfo(path);
            if (!info.Exists) { Error = Loc.T("err.expense.fileMissing"); return; }
            // 5 × 1024 × 1024 = 5,242,880 bytes; a file of exactly that size is still accepted.
            if (info.Length > ExpenseService.MaxAttachmentBytes)
            { Error = Loc.T("err.expense.fileSize"); return; }
            var bytes = await File.ReadAllBytesAsync(path);
            file = new ExpenseFile(info.Name, bytes);
        }
        var r = await _expenses.CreateAsync(new ExpenseInput(
            DateOnly.FromDateTime(SpentOn.Value), cat, amount,
            Enum.Parse<SupplierPaymentMethod>(Method), Reference, Payee,
            int.TryParse(EmployeeId, out var emp) ? emp : null, Notes, file));
        if (!r.Ok) { Error = Loc.T(r.ErrorKey); return; }
        // Date, category and method stay as they were, so the next expense can reuse them.
        Amount = ""; Reference = ""; Payee = ""; Notes = ""; EmployeeId = "";
        UseAttachment(null);
        await LoadAsync();
        // Set before Info because the selection change clears Info.
        Selected = Items.FirstOrDefault(i => i.Row.Id == r.Value!.Id);
        Info = Loc.F("exp.saved", r.Value!.Number);
    });

    [RelayCommand] private Task CancelExpenseAsync() => RunAsync(async () =>
    {
        if (Selected is null) return;
        // The number is read before the reload replaces or removes the selected item.
        var number = Selected.Row.Number;
        var r = await _expenses.CancelAsync(Selected.Row.Id, CancelReason);
        if (!r.Ok) { Error = Loc.T(r.ErrorKey); return; }
        CancelReason = "";
        await LoadAsync();
        Info = Loc.F("exp.cancelDone", number);
    });

    /// <summary>
    /// Opens the voucher in the default app so the owner can print or keep it.
    /// The file goes to a temp folder and is opened from there. Only the types
    /// <see cref="ExpenseService.AttachmentTypes"/> allows are opened, so
    /// a crafted row cannot make Windows run an executable.
    /// </summary>
    [RelayCommand] private Task OpenAttachmentAsync() => RunAsync(async () =>
    {
        // Rows without an attachment name skip the service call.
        if (Selected?.Row.AttachmentName is null) return;
        var file = await _expenses.AttachmentAsync(Selected.Row.Id);
        if (file is null) return;
        // GetFileName keeps only the last path segment, and the next step removes any character
        // that is invalid in a file name.
        var name = Path.GetFileName(file.FileName);
        // Strip anything that could escape the temp folder.
        name = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
        if (!ExpenseService.AttachmentTypes.Contains(
                Path.GetExtension(name).ToLowerInvariant()))
        { Error = Loc.T("err.expense.fileType"); return; }
        // The expense number is cleaned the same way and prefixed, so files from different
        // expenses do not collide. Example: number "EXP/12" and file "a.pdf" give "EXP12-a.pdf" on
        // Windows.
        var folderName = string.Concat(Selected.Row.Number.Split(Path.GetInvalidFileNameChars()));
        var folder = Path.Combine(Path.GetTempPath(), "MELVATRO", "expenses");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, folderName + "-" + name);
        // An existing file with the same name is overwritten.
        await File.WriteAllBytesAsync(path, file.Data);
        // Shell execution opens the file in the app registered for its extension.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    });

    // ---- Categories ------------------------------------------------------

    [ObservableProperty] private bool _showCategories;
    [ObservableProperty] private ExpenseCategoryItem? _selectedCategory;
    [ObservableProperty] private string _categoryAr = "";
    [ObservableProperty] private string _categoryEn = "";
    [ObservableProperty] private bool _categoryActive = true;

    /// <summary>Every row → filter + manager; active ones → form dropdown.</summary>
    private async Task LoadCategoriesAsync()
    {
        // Each returned row goes into the filter and the manager list, and only active ones go
        // into the form choices.
        var rows = await _expenses.CategoriesAsync();
        // Captured before the rebuild so the value can be restored after the lists are cleared.
        var keepCategory = FilterCategory;
        CategoryFilter.Clear();
        CategoryFilter.Add(new Choice("", Loc.T("exp.allCategories")));
        CategoryChoices.Clear();
        CategoryList.Clear();
        foreach (var c in rows)
        {
            CategoryFilter.Add(new Choice(c.Id.ToString(CultureInfo.InvariantCulture),
                Name(c.NameAr, c.NameEn)));
            if (c.IsActive) CategoryChoices.Add(new Choice(
                c.Id.ToString(CultureInfo.InvariantCulture), Name(c.NameAr, c.NameEn)));
            CategoryList.Add(new ExpenseCategoryItem(c, Name(c.NameAr, c.NameEn),
                (c.IsActive ? Loc.T("common.active") : Loc.T("common.inactive"))
                + "  ·  " + Loc.F("exp.usedTimes", c.Count)));
        }
        // Writes the field directly so the reload hook in OnFilterCategoryChanged does not run.
        // The notification then makes the bound selector show the kept value again.
        _filterCategory = keepCategory;       // re-applied after the list rebuild
        OnPropertyChanged(nameof(FilterCategory));
        // If the current category is not among the active choices, the first choice is picked, or
        // null when there are none, and saving then fails the category check.
        if (CategoryId is null || CategoryChoices.All(c => c.Value != CategoryId))
            CategoryId = CategoryChoices.FirstOrDefault()?.Value;
    }

    /// <summary>Picking a row loads it for editing.</summary>
    partial void OnSelectedCategoryChanged(ExpenseCategoryItem? value)
    {
        // A null pick leaves the editor unchanged, so NewCategory clears the fields itself.
        if (value is null) return;
        CategoryAr = value.Row.NameAr;
        CategoryEn = value.Row.NameEn;
        CategoryActive = value.Row.IsActive;
    }

    [RelayCommand]
    private void NewCategory()
    {
        SelectedCategory = null;
        CategoryAr = "";
        CategoryEn = "";
        CategoryActive = true;
    }

    [RelayCommand] private Task SaveCategoryAsync() => RunAsync(async () =>
    {
        // A null id (no row picked) creates a new category. The returned value is the category id
        // used to reselect the row below.
        var r = await _expenses.SaveCategoryAsync(
            SelectedCategory?.Row.Id, CategoryAr, CategoryEn, CategoryActive);
        if (!r.Ok) { Error = Loc.T(r.ErrorKey); return; }
        await LoadCategoriesAsync();
        SelectedCategory = CategoryList.FirstOrDefault(c => c.Row.Id == r.Value);
        Info = Loc.T("common.saved");
    });
}
