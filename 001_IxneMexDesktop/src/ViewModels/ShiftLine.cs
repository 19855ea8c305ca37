using CommunityToolkit.Mvvm.ComponentModel;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// One row of the shift panel: a label, a value, and whether it is a sub-row.
/// </summary>
public sealed record ShiftLine(string Label, string Value, bool Sub = false);
