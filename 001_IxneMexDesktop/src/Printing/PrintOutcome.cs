namespace IxneMex.Desktop.Printing;

/// <summary>Result of a print attempt.</summary>
public sealed record PrintOutcome(bool Ok, string? ErrorKey, string? SavedFile, string? Detail = null);
