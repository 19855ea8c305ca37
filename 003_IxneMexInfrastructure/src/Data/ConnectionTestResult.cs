namespace IxneMex.Infrastructure.Data;

/// <summary>Result of a server reachability check (opens master, never the POS database):
/// <c>Ok</c> when the server answered, otherwise the error message.</summary>
public sealed record ConnectionTestResult(bool Ok, string? Error);
