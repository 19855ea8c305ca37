/*
 * Shows a stock count as editable lines, each with its expected quantity, the entered count and
 * the difference. CountSheetViewModel loads the count's lines and gives each CountLineItem a save
 * callback only while the count is open. Every edit then recomputes that line's difference and
 * saves it at once. Posting is refused while any line still shows a save error. Posting or
 * cancelling raises Closed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Inventory;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Domain.Inventory;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// A line as displayed on the sheet. <c>Counted</c> is the editable text - "" means
/// not yet counted.
/// <c>Error</c> marks the line that failed to save, with the reason.
/// </summary>
public sealed partial class CountLineItem : ObservableObject
{
    /// <summary>
    /// When this is null the line is read-only and edits are never saved.
    /// </summary>
    private readonly Func<CountLineItem, Task>? _save;

    public CountLineItem(CountLineRow row, string name, Func<CountLineItem, Task>? save)
    {
        Row = row;
        Name = name;
        _save = save;
        // This sets the field directly, so building the line does not call OnCountedChanged and
        // does not trigger a save.
        _counted = row.Counted is { } c ? Num.Qty(c) : "";
        UpdateDifference();
    }

    public CountLineRow Row { get; }
    public string Name { get; }
    public string Detail => string.Join("  ·  ",
        new[] { Row.Sku, Row.VariantText, Row.BatchNo }.Where(s => !string.IsNullOrEmpty(s)));
    public string Expected => Num.Qty(Row.Expected);
    public bool IsEditable => _save is not null;

    [ObservableProperty] private string _counted;
    [ObservableProperty] private string _difference = "";
    [ObservableProperty] private int _diffSign;
    [ObservableProperty] private string? _error;

    /// <summary>After post, the difference is what posting booked - the screen never
    /// parses it back out of a number that could have been formatted wrong.</summary>
    private void UpdateDifference()
    {
        // A booked difference takes priority. Otherwise, with Expected 10 and Counted "7", diff is
        // -3, so no '+' is added and DiffSign is -1. Text that does not parse leaves diff null,
        // which gives "" and 0.
        var diff = Row.PostedDifference ?? (Num.TryParse(Counted, out var c) ? c - Row.Expected : (decimal?)null);
        Difference = diff is { } d ? (d > 0 ? "+" : "") + Num.Qty(d) : "";
        DiffSign = diff is { } s ? Math.Sign(s) : 0;
    }

    partial void OnCountedChanged(string value)
    {
        UpdateDifference();
        // Runs for every edit, including text that is not a number; SaveLineAsync reports that
        // case on the line.
        _save?.Invoke(this);
    }
}

public sealed partial class CountSheetViewModel : ViewModelBase
{
    private readonly StockCountService _counts;
    /// <summary>
    /// Stays null until LoadAsync runs; Post and Cancel do nothing before that.
    /// </summary>
    private CountRow? _count;
    /// <summary>
    /// The last save started. Each save waits for the one before it, so a value typed later is
    /// never overwritten by an earlier one, and posting waits for them all.
    /// </summary>
    private Task _saving = Task.CompletedTask;

    public CountSheetViewModel(StockCountService counts)
    {
        _counts = counts;
        Lines = [];
        _title = "";
        _subtitle = "";
        _progress = "";
    }

    public ObservableCollection<CountLineItem> Lines { get; }

    [ObservableProperty] private string _title;
    [ObservableProperty] private string _subtitle;
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _progress;

    /// <summary>Posted/cancelled is the host's cue to close the sheet and refresh.</summary>
    public event EventHandler? Closed;

    public async Task LoadAsync(CountRow count)
    {
        _count = count;
        // This must be set before the lines are built, because it decides whether each line gets a
        // save callback.
        IsOpen = count.Status == CountStatus.Draft;
        Title = Loc.T("count.title") + "  " + count.Number;
        Subtitle = Loc.T($"count.status.{count.Status}") + "  ·  " + Format.Local(count.CreatedAtUtc) + "  ·  " +
            count.CreatedBy + (string.IsNullOrEmpty(count.Note) ? "" : "  ·  " + count.Note);

        // Clearing first means a reload replaces the lines rather than adding to them.
        Lines.Clear();
        foreach (var l in await _counts.LinesAsync(count.Id))
            Lines.Add(new CountLineItem(l,
                Loc.Instance.IsArabic ? (l.NameAr.Length > 0 ? l.NameAr : l.NameEn) : (l.NameEn.Length > 0 ? l.NameEn : l.NameAr),
                IsOpen ? SaveLineAsync : null));
        UpdateProgress();
    }

    private void UpdateProgress() =>
        Progress = Loc.F("count.progress", Lines.Count(l => l.Counted.Trim().Length > 0), Lines.Count);

    private async Task SaveLineAsync(CountLineItem line)
    {
        decimal? value = null;
        // Blank text saves as null, which clears the count rather than storing zero.
        if (line.Counted.Trim().Length > 0)
        {
            // An unparsable number returns before the service is called, so the value stored
            // earlier stays unchanged; its error is set once the saves before it have landed, so
            // none of them clears it.
            if (!Num.TryParse(line.Counted, out var n)) { await _saving; line.Error = Loc.T("err.number"); return; }
            value = n;
        }
        var before = _saving;
        var done = new TaskCompletionSource();
        _saving = done.Task;
        try
        {
            await before;
            var saved = await _counts.SetCountedAsync(line.Row.Id, value);
            line.Error = saved.Ok ? null : Loc.T(saved.ErrorKey!);
        }
        catch (Exception ex) { App.WriteLog(ex); line.Error = Loc.F("err.unexpected", ex.Message); }
        finally { done.SetResult(); }
        UpdateProgress();
    }

    [RelayCommand]
    private Task PostAsync() => RunAsync(async () =>
    {
        if (_count is null) return;
        // Saves still running finish first, so posting books what the sheet shows.
        await _saving;
        // A line that failed to save must never be what posting silently books.
        if (Lines.Any(l => l.Error is not null)) { Error = Loc.T("count.fixErrors"); return; }
        var r = await _counts.PostAsync(_count.Id);
        if (!Show(r)) return;
        Closed?.Invoke(this, EventArgs.Empty);
    });

    [RelayCommand]
    private Task CancelCountAsync() => RunAsync(async () =>
    {
        if (_count is null) return;
        var r = await _counts.CancelAsync(_count.Id);
        if (!Show(r)) return;
        Closed?.Invoke(this, EventArgs.Empty);
    });
}
