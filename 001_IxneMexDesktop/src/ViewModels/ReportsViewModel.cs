/*
 * Drives the sales report screen. A period preset or a manual edit of From or To triggers
 * LoadAsync, which asks ReportService for a report and turns it into formatted strings and row
 * collections for the view to bind to. A preset change writes From and To while the _settingPeriod
 * flag is set, so their change handlers neither switch the period to custom nor start extra loads.
 * Each load takes a ticket number, so a slower, older request cannot overwrite a newer one.
 * BuildCsv reads back the already formatted collections, so an export reflects the last loaded
 * report; SaveCsvAsync writes it and then records an audit entry.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Reports;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class ReportsViewModel : ViewModelBase
{
    private readonly ReportService _reports;
    private readonly AuditService _audit;
    /// <summary>
    /// Counts load requests; only the request whose number is still current when its await
    /// completes may publish results.
    /// </summary>
    private int _ticket;
    /// <summary>
    /// True only while OnPeriodChanged assigns From and To, telling DatesChanged to ignore those
    /// assignments.
    /// </summary>
    private bool _settingPeriod;

    [ObservableProperty] private int _tab;
    /// <summary>
    /// Set from NetProfit &lt; 0 on each successful load.
    /// </summary>
    [ObservableProperty] private bool _loss;
    /// <summary>
    /// The last report that passed its ticket check; it stays null until the first successful load,
    /// which DefaultFileName relies on.
    /// </summary>
    public SalesReport? Report { get; private set; }

    /// <summary>
    /// The keys must match the cases in OnPeriodChanged; "custom" has no case there, so choosing it
    /// keeps the current dates.
    /// </summary>
    public IReadOnlyList<Choice> PeriodChoices { get; } =
    [
        new("today", Loc.T("rep.p.today")),
        new("yesterday", Loc.T("rep.p.yesterday")),
        new("week", Loc.T("rep.p.week")),
        new("month", Loc.T("rep.p.month")),
        new("lastMonth", Loc.T("rep.p.lastMonth")),
        new("year", Loc.T("rep.p.year")),
        new("custom", Loc.T("rep.p.custom")),
    ];

    [ObservableProperty] private string _period = "today";

    // Period-derived 'From'/'To' are filled when the combo changes and stay editable
    // afterwards (validation happens when the report is built).
    [ObservableProperty] private DateTime? _from = DateTime.Today;

    [ObservableProperty] private DateTime? _to = DateTime.Today;

    [ObservableProperty] private string _periodText = "";
    /// <summary>
    /// These summary strings start as a dash and keep it until a load succeeds.
    /// </summary>
    [ObservableProperty] private string _netSales = "–";
    [ObservableProperty] private string _grossProfit = "–";
    [ObservableProperty] private string _margin = "";
    [ObservableProperty] private string _expenses = "–";
    [ObservableProperty] private string _netProfit = "–";
    [ObservableProperty] private string _invoices = "–";
    [ObservableProperty] private string _average = "";
    [ObservableProperty] private string _returns = "–";
    [ObservableProperty] private string _returnsCount = "";

    public ObservableCollection<StatementLine> Statement { get; } = [];
    public ObservableCollection<DayBar> Bars { get; } = [];
    public ObservableCollection<ReportLine> Days { get; } = [];
    public ObservableCollection<ReportLine> Categories { get; } = [];
    public ObservableCollection<ReportLine> Products { get; } = [];
    public ObservableCollection<ReportLine> Methods { get; } = [];
    public ObservableCollection<ReportLine> Cashiers { get; } = [];
    public ObservableCollection<ReportLine> Taxes { get; } = [];
    public ObservableCollection<ReportLine> ReturnConditions { get; } = [];
    public ObservableCollection<ReportLine> ExpenseLines { get; } = [];

    public ReportsViewModel(ReportService reports, AuditService audit)
    {
        _reports = reports;
        _audit = audit;
        // Loads the default today range on construction; the constructor does not wait for it.
        RunAsync(LoadAsync);
    }

    partial void OnPeriodChanged(string value)
    {
        // Ranges are inclusive whole days. "week" runs from today minus 6 through today, which is
        // seven days. "lastMonth" starts one month before the first of this month and ends the day
        // before that first, so it always covers the whole previous month. Unknown keys, including
        // custom, yield null.
        var today = DateTime.Today;
        (DateTime From, DateTime To)? range = value switch
        {
            "today" => (today, today),
            "yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "week" => (today.AddDays(-6), today),
            "month" => (new DateTime(today.Year, today.Month, 1), today),
            "lastMonth" => (new DateTime(today.Year, today.Month, 1).AddMonths(-1), new DateTime(today.Year, today.Month, 1).AddDays(-1)),
            "year" => (new DateTime(today.Year, 1, 1), today),
            _ => null,
        };
        if (range is null)
        {
            return;
        }

        // The flag must wrap both assignments, because each raises OnFromChanged or OnToChanged.
        // Without it, the first assignment would switch Period to custom and start a load with a
        // half-updated range.
        _settingPeriod = true;
        (From, To) = range.Value;
        _settingPeriod = false;
        // One load for the whole new range.
        RunAsync(LoadAsync);
    }

    partial void OnFromChanged(DateTime? value) => DatesChanged();
    partial void OnToChanged(DateTime? value) => DatesChanged();

    /// <summary>
    /// Any From or To change not made by a preset marks the period custom and reloads. A change to
    /// null still calls LoadAsync, which then returns early.
    /// </summary>
    private void DatesChanged()
    {
        if (_settingPeriod)
        {
            return;
        }

        if (Period != "custom")
        {
            _period = "custom"; // editing the dates manually turns it into a custom range (no recursion: direct field)
            // Raised by hand because the field was set directly. The generated OnPeriodChanged
            // does not run, so no preset dates overwrite the user's edit.
            OnPropertyChanged(nameof(Period));
        }

        RunAsync(LoadAsync);
    }

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(LoadAsync);

    private static string M(decimal v) => Num.Money(v);

    private static string Q(decimal v) => Num.Qty(v);

    /// <summary>
    /// Shows a deduction with a leading minus-sign character, not a hyphen; zero is shown without a
    /// sign.
    /// </summary>
    private static string Neg(decimal v) => v == 0 ? M(0) : "−" + M(v);

    /// <summary>
    /// Always one decimal with a dot, whatever the UI culture; for example, 12.36 gives "12.4%".
    /// </summary>
    private static string Pct(decimal v) => v.ToString("0.0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Prefers the name in the UI language and falls back to the other one when it is empty; if
    /// both are empty, the result is empty.
    /// </summary>
    private static string Name(string ar, string en) => Loc.Instance.IsArabic ? (ar.Length > 0 ? ar : en) : (en.Length > 0 ? en : ar);

    private async Task LoadAsync()
    {
        if (From is null || To is null)
        {
            return;
        }

        // The ticket is taken before the await. Any load started in the meantime bumps _ticket, so
        // this one then discards its result.
        var ticket = ++_ticket;
        var report = await _reports.BuildAsync(DateOnly.FromDateTime(From.Value), DateOnly.FromDateTime(To.Value));
        if (ticket != _ticket || report is null)
        {
            return; // superseded by a newer request, or the range was invalid.
        }

        Report = report;
        var s = report.Summary;
        // A single-day range shows one date; otherwise it shows From → To, both as day-month-year.
        PeriodText = report.From == report.To
            ? report.From.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
            : $"{report.From.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}  →  {report.To.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)}";

        NetSales = M(s.NetSales);
        GrossProfit = M(s.GrossProfit);
        Margin = Loc.F("rep.margin", Pct(s.GrossMargin));
        Expenses = M(s.Expenses);
        NetProfit = M(s.NetProfit);
        Loss = s.NetProfit < 0;
        Invoices = s.Invoices.ToString(CultureInfo.InvariantCulture);
        Average = Loc.F("rep.average", M(s.AverageBasket));
        Returns = M(s.Returns);
        ReturnsCount = Loc.F("rep.returnsCount", s.ReturnsCount);

        // Rebuilt from the top down as an income statement. The third argument is true on subtotal
        // rows and the fourth on deduction rows, which are shown as negatives above the subtotal
        // they reduce.
        Statement.Clear();
        Statement.Add(new StatementLine(Loc.T("rep.st.gross"), M(s.GrossSales), false, false));
        Statement.Add(new StatementLine(Loc.T("rep.st.discounts"), Neg(s.Discounts), false, true));
        Statement.Add(new StatementLine(Loc.T("rep.st.sales"), M(s.Sales), true, false));
        Statement.Add(new StatementLine(Loc.F("rep.st.returns", s.ReturnsCount), Neg(s.Returns), false, true));
        Statement.Add(new StatementLine(Loc.T("rep.st.netSales"), M(s.NetSales), true, false));
        Statement.Add(new StatementLine(Loc.T("rep.st.tax"), Neg(s.NetTax), false, true));
        Statement.Add(new StatementLine(Loc.T("rep.st.revenue"), M(s.Revenue), true, false));
        Statement.Add(new StatementLine(Loc.T("rep.st.cogs"), Neg(s.Cogs), false, true));
        Statement.Add(new StatementLine(Loc.F("rep.st.grossProfit", Pct(s.GrossMargin)), M(s.GrossProfit), true, false));
        // Negative stock losses are shown as an addition with a plus sign instead of as a
        // deduction.
        Statement.Add(new StatementLine(Loc.T("rep.st.losses"), s.StockLosses >= 0 ? Neg(s.StockLosses) : "+" + M(-s.StockLosses), false, true));
        Statement.Add(new StatementLine(Loc.F("rep.st.expenses", s.ExpensesCount), Neg(s.Expenses), false, true));
        Statement.Add(new StatementLine(Loc.T(s.NetProfit < 0 ? "rep.st.netLoss" : "rep.st.netProfit"), M(s.NetProfit), true, false));

        // Bar heights scale against the largest absolute daily net across all days, though only
        // the last 31 are drawn. Height is |net| / max × 150, with a floor of 2. With a max of
        // 200, a net of 50 gives 37.5 and a net of 1 gives 2. With no days, or all-zero nets,
        // every bar is 2.
        var maxAbs = report.Days.Count == 0 ? 0m : report.Days.Max(d => Math.Abs(d.Net));
        Bars.Clear();
        foreach (var d in report.Days.TakeLast(31))
        {
            Bars.Add(new DayBar(
                d.Date.ToString("dd-MM", CultureInfo.InvariantCulture),
                M(d.Net),
                maxAbs == 0 ? 2 : Math.Max(2, (double)(Math.Abs(d.Net) / maxAbs) * 150.0),
                d.Net < 0));
        }

        // Each Fill replaces a tab's rows. Days are listed newest first, and the weekday name uses
        // an Arabic culture when the UI is Arabic.
        Fill(Days, report.Days.OrderByDescending(d => d.Date).Select(d => new ReportLine(
            d.Date.ToString("dd-MM-yyyy  ddd", Loc.Instance.IsArabic ? new CultureInfo("ar-KW") : CultureInfo.InvariantCulture),
            d.Invoices.ToString(CultureInfo.InvariantCulture), M(d.Sales), M(d.Returns), M(d.Net), M(d.GrossProfit), "")));
        // Rows without a category id get a localized placeholder name.
        Fill(Categories, report.Categories.Select(c => new ReportLine(
            c.CategoryId is null ? Loc.T("rep.noCategory") : Name(c.NameAr, c.NameEn),
            Q(c.Qty), M(c.Revenue), M(c.Cost), M(c.Profit), Pct(c.Margin), "")));
        // Only the first 200 products are kept, ranked from 1 in the order the report gives them;
        // this row uses all seven columns.
        Fill(Products, report.Products.Take(200).Select((p, i) => new ReportLine(
            (i + 1).ToString(CultureInfo.InvariantCulture), p.Sku, Name(p.NameAr, p.NameEn),
            Q(p.Qty), M(p.Revenue), M(p.Cost), M(p.Profit))));
        // Method and condition labels come from localization keys built from the raw value.
        Fill(Methods, report.Methods.Select(m => new ReportLine(
            Loc.T($"pay.method.{m.Method}"), m.Count.ToString(CultureInfo.InvariantCulture), M(m.Received), M(m.Refunded), M(m.Net), "", "")));
        // Cashier net is sales minus refunded, computed here; the returns column is a count, not
        // an amount.
        Fill(Cashiers, report.Cashiers.Select(c => new ReportLine(
            c.Name, c.Invoices.ToString(CultureInfo.InvariantCulture), M(c.Sales), c.Returns.ToString(CultureInfo.InvariantCulture), M(c.Refunded), M(c.Sales - c.Refunded), "")));
        // The with-tax column is taxable plus tax.
        Fill(Taxes, report.Taxes.Select(t => new ReportLine(Pct(t.Percent), M(t.Taxable), M(t.Tax), M(t.Taxable + t.Tax), "", "", "")));
        Fill(ReturnConditions, report.ReturnConditions.Select(c => new ReportLine(
            Loc.T($"ret.cond.{c.Condition}"), c.Lines.ToString(CultureInfo.InvariantCulture), Q(c.Qty), M(c.Amount), "", "", "")));
        // Share is each expense's percentage of total expenses, rounded to one decimal; 30 of 120
        // gives 25.0%. It is left blank when the total is zero, which avoids dividing by zero.
        Fill(ExpenseLines, report.Expenses.Select(e => new ReportLine(
            Name(e.NameAr, e.NameEn), e.Count.ToString(CultureInfo.InvariantCulture), M(e.Amount), s.Expenses == 0 ? "" : Pct(Math.Round(e.Amount * 100m / s.Expenses, 1)), "", "", "")));
    }

    /// <summary>
    /// Clears and then adds one row at a time, so bound views see a reset followed by individual
    /// additions.
    /// </summary>
    private static void Fill(ObservableCollection<ReportLine> target, IEnumerable<ReportLine> rows)
    {
        target.Clear();
        foreach (var row in rows)
        {
            target.Add(row);
        }
    }

    private static string Csv(string s) => IxneMex.Application.Common.Csv.Cell(s);

    /// <summary>
    /// Writes a title row, a header row, one row per item and then a blank line. Each row's seven
    /// cells are cut to the header count, so trailing columns a ReportLine leaves empty are not
    /// exported.
    /// </summary>
    private static void Section(StringBuilder sb, string title, string[] headers, IEnumerable<ReportLine> rows)
    {
        sb.AppendLine(Csv(title));
        sb.AppendLine(string.Join(",", headers.Select(Csv)));
        foreach (var r in rows)
        {
            var cells = new[] { r.C1, r.C2, r.C3, r.C4, r.C5, r.C6, r.C7 }.Take(headers.Length).Select(Csv);
            sb.AppendLine(string.Join(",", cells));
        }
        sb.AppendLine();
    }

    /// <summary>"Export Excel" is a UTF-8 CSV (Arabic opens in Excel); the full statement plus the
    /// rows of every tab.</summary>
    public string BuildCsv()
    {
        var sb = new StringBuilder();
        sb.AppendLine(Csv("NORVÉA POS — " + Loc.T("nav.reports") + " — " + PeriodText));
        sb.AppendLine();

        Section(sb, Loc.T("rep.tab.statement"), new[] { Loc.T("rep.col.item"), Loc.T("rep.col.amount") },
            Statement.Select(l => new ReportLine(l.Label.Trim(), l.Value.Replace("−", "-"), "", "", "", "", "")));
        Section(sb, Loc.T("rep.tab.days"), Headers("rep.col.date", "rep.col.invoices", "rep.col.sales", "rep.col.returns", "rep.col.net", "rep.col.profit"), Days);
        Section(sb, Loc.T("rep.tab.categories"), Headers("rep.col.category", "rep.col.qty", "rep.col.revenue", "rep.col.cost", "rep.col.profit", "rep.col.margin"), Categories);
        Section(sb, Loc.T("rep.tab.products"), Headers("rep.col.rank", "rep.col.sku", "rep.col.product", "rep.col.qty", "rep.col.revenue", "rep.col.cost", "rep.col.profit"), Products);
        Section(sb, Loc.T("rep.tab.methods"), Headers("rep.col.method", "rep.col.count", "rep.col.received", "rep.col.refunded", "rep.col.net"), Methods);
        Section(sb, Loc.T("rep.tab.cashiers"), Headers("rep.col.cashier", "rep.col.invoices", "rep.col.sales", "rep.col.returnsCount", "rep.col.refunded", "rep.col.net"), Cashiers);
        Section(sb, Loc.T("rep.tab.tax"), Headers("rep.col.rate", "rep.col.taxable", "rep.col.tax", "rep.col.withTax"), Taxes);
        Section(sb, Loc.T("rep.tab.returns"), Headers("rep.col.condition", "rep.col.lines", "rep.col.qty", "rep.col.amount"), ReturnConditions);
        Section(sb, Loc.T("rep.tab.expenses"), Headers("rep.col.category", "rep.col.count", "rep.col.amount", "rep.col.share"), ExpenseLines);
        return sb.ToString();
    }

    private static string[] Headers(params string[] keys) => keys.Select(Loc.T).ToArray();

    /// <summary>
    /// Before any report loads, the name is generic; afterwards it embeds the loaded range as
    /// year-month-day dates.
    /// </summary>
    public string DefaultFileName => Report is null ? "report.csv" : $"MELVATRO-report-{Report.From:yyyy-MM-dd}_{Report.To:yyyy-MM-dd}.csv";

    public Task SaveCsvAsync(string path) => RunAsync(async () =>
    {
        // UTF8Encoding(true) writes a byte order mark at the start of the file. The audit entry
        // and the status message follow only after the write completes, so a write that throws
        // logs nothing.
        await File.WriteAllTextAsync(path, BuildCsv(), new UTF8Encoding(true));
        await _audit.WriteAsync("report.exported", "Report", PeriodText, Path.GetFileName(path));
        Info = Loc.F("rep.exported", Path.GetFileName(path));
    });
}
