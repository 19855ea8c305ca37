/*
 * One activity-log entry, held as four display-ready text columns.
 */
namespace IxneMex.Desktop.ViewModels;

public sealed record ActivityRow(string Time, string User, string Action, string Details);
