/*
 * Fills the home screen's bindable text once at construction from the session, settings, reports,
 * inventory, user and audit services. The greeting, terminal, database label and the four
 * permission flags are set synchronously, and the remaining loads are passed as one block to
 * RunAsync. Each section in that block loads only when its flag is set, so hidden tiles keep their
 * "–" placeholder. The week's daily net figures become chart bars scaled to the largest absolute
 * day, and audit rows are run through translation lookups that fall back to the raw text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using IxneMex.Application.Inventory;
using IxneMex.Application.Platform;
using IxneMex.Application.Reports;
using IxneMex.Application.Security;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Domain.Common;

namespace IxneMex.Desktop.ViewModels;

/// <summary>One bar in the last-seven-days chart.</summary>
public sealed record DayBar(string Label, string Value, double Height, bool Negative);

/// <summary>
/// One line of the recent-activity list, with every field already formatted for display.
/// </summary>
public sealed record ActivityRow(string When, string User, string Action, string Details);

/// <summary>
/// The home screen: a welcome line, today's KPIs, the last seven
/// days as bars, stock alerts and the latest activity. Everything is read-only.
/// </summary>
public sealed partial class DashboardViewModel : ViewModelBase
{
    [ObservableProperty] private string _welcome = "";
    [ObservableProperty] private string _storeName = "";
    [ObservableProperty] private string _currency = "";
    [ObservableProperty] private string _terminal = "";
    [ObservableProperty] private string _database = "";

    /// <summary>Active accounts; stays "–" when the user cannot see them.</summary>
    [ObservableProperty] private string _activeUsers = "–";

    // Today's figures.
    [ObservableProperty] private string _todaySales = "–";
    [ObservableProperty] private string _todayCount = "–";
    [ObservableProperty] private string _todayAverage = "–";
    [ObservableProperty] private string _todayProfit = "–";
    [ObservableProperty] private string _todayReturns = "–";
    [ObservableProperty] private string _todayExpenses = "–";
    [ObservableProperty] private string _monthSales = "–";
    [ObservableProperty] private string _monthProfit = "–";
    [ObservableProperty] private bool _monthLoss;

    /// <summary>
    /// Filled once in the order of the week report's Days, and only when the sales figures load.
    /// </summary>
    public ObservableCollection<DayBar> WeekBars { get; } = [];

    [ObservableProperty] private string _stockValue = "–";
    [ObservableProperty] private string _lowStock = "–";
    [ObservableProperty] private string _expiring = "–";
    [ObservableProperty] private string _expired = "–";
    [ObservableProperty] private bool _canSeeAudit;
    [ObservableProperty] private bool _canSeeUsers;
    [ObservableProperty] private bool _canSeeStock;
    [ObservableProperty] private bool _canSeeSales;

    public ObservableCollection<ActivityRow> Activity { get; } = [];

    public DashboardViewModel(
        ISessionContext session, SettingsService settings, UserService users,
        AuditService audit, AppFlow flow, InventoryService inventory, ReportService reports)
    {
        // Session user may be null, so FullName is passed through as null in that case.
        Welcome = Loc.F("dash.welcome", session.User?.FullName);
        Terminal = session.TerminalCode + " · " + Environment.MachineName;
        Database = flow.ServerDescription ?? "";
        // These flags gate both the loading below and, being observable, what the view can show.
        CanSeeAudit = session.Has("audit.view");
        CanSeeUsers = session.Has("users.manage");
        CanSeeStock = session.Has("stock.view");
        CanSeeSales = session.Has("reports.view");

        RunAsync(async () =>
        {
            var store = await settings.GetStoreAsync();
            // Arabic UI prefers NameAr when it is non-empty; otherwise NameEn is used if
            // non-empty, else NameAr as the last fallback.
            StoreName = Loc.Instance.IsArabic && store.NameAr.Length > 0 ? store.NameAr
                      : store.NameEn.Length > 0 ? store.NameEn : store.NameAr;
            var cur = Currencies.Get(store.Currency);
            Currency = cur.Code + " · " + (Loc.Instance.IsArabic ? cur.SymbolAr : cur.SymbolEn);

            if (CanSeeSales)
            {
                var today = DateOnly.FromDateTime(DateTime.Today);
                var day = await reports.BuildAsync(today, today);
                // Today minus six through today is seven days inclusive; the month range starts on
                // the 1st of the current month.
                var week = await reports.BuildAsync(today.AddDays(-6), today);
                var month = await reports.BuildAsync(new DateOnly(today.Year, today.Month, 1), today);
                // If any of the three reports is null, every sales and month tile keeps its "–".
                if (day is not null && week is not null && month is not null)
                {
                    var s = day.Summary;
                    TodaySales = Num.Money(s.NetSales);
                    TodayCount = s.Invoices.ToString();
                    TodayAverage = Num.Money(s.AverageBasket);
                    TodayProfit = Num.Money(s.GrossProfit);
                    TodayReturns = Num.Money(s.Returns);
                    TodayExpenses = Num.Money(s.Expenses);
                    MonthSales = Num.Money(month.Summary.NetSales);
                    MonthProfit = Num.Money(month.Summary.NetProfit);
                    // Drives a loss state for the month tile whenever net profit is below zero.
                    MonthLoss = month.Summary.NetProfit < 0;

                    // Scale is the largest absolute daily net, so loss days are sized alongside
                    // gains; with no days it is 0.
                    var max = week.Days.Count == 0 ? 0m : week.Days.Max(d => Math.Abs(d.Net));
                    foreach (var d in week.Days)
                        WeekBars.Add(new DayBar(
                            d.Date.ToString("ddd dd", Loc.Instance.IsArabic ? new System.Globalization.CultureInfo("ar-KW") : System.Globalization.CultureInfo.InvariantCulture),
                            Num.Money(d.Net),
                            max == 0 ? 2 : Math.Max(2, (double)(Math.Abs(d.Net) / max) * 110),
                            d.Net < 0));
                }
            }

            if (CanSeeStock)
            {
                var alerts = await inventory.AlertsAsync();
                StockValue = Num.Money(alerts.StockValue);
                LowStock = alerts.LowStock.ToString();
                Expiring = alerts.ExpiringSoon.ToString();
                Expired = alerts.Expired.ToString();
            }

            // Same permission as CanSeeUsers; the list is counted locally, keeping only accounts
            // with IsActive set.
            if (session.Has("users.manage"))
            {
                var list = await users.ListAsync();
                ActiveUsers = list.Count(u => u.IsActive).ToString();
            }

            if (CanSeeAudit)
                foreach (var row in await audit.RecentAsync(30))
                    Activity.Add(new ActivityRow(
                        Format.Local(row.AtUtc), row.UserName,
                        ActionText(row.Action), Details(row)));
        });
    }

    /// <summary>
    /// A lookup result starting with '[' is treated as having no translation, so the raw action
    /// code is shown instead.
    /// </summary>
    private static string ActionText(string action)
    {
        var t = Loc.T("act." + action);
        return t.StartsWith('[') ? action : t;
    }

    /// <summary>
    /// Translates the detail by the same '[' rule, then joins it with the terminal code and drops
    /// null or empty parts. With no detail, only the terminal code is shown, and with neither part
    /// the result is an empty string.
    /// </summary>
    private static string Details(AuditRow a)
    {
        string detail = a.Details;
        if (detail is not null)
        {
            var t = Loc.T("det." + detail);
            if (!t.StartsWith('[')) detail = t;
        }
        return string.Join("  ·  ", new[] { a.TerminalCode, detail }.Where(s => !string.IsNullOrEmpty(s)));
    }

    /// <summary>
    /// Exposes the same money formatting the tiles use.
    /// </summary>
    internal static string FormatMoney(decimal v) => Num.Money(v);
}
