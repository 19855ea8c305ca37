namespace IxneMex.Application.Sales;

/// <summary>Customer management row.</summary>
public sealed record CustomerRow(int Id, string Name, string? Phone, string? ShareholderNo, string? Notes,
    bool IsActive, int Sales, decimal Spent);
