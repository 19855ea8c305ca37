namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// One row of a report's statement.
/// </summary>
public sealed record StatementLine(string Label, string Value, bool Strong = false, bool Sub = false);

/// <summary>
/// One row of a multi-column report.
/// </summary>
public sealed record ReportLine(
    string C1,
    string C2 = "",
    string C3 = "",
    string C4 = "",
    string C5 = "",
    string C6 = "",
    string C7 = "");
