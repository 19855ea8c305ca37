namespace IxneMex.Application.Sales;

/// <summary>Form input for creating/updating a customer. Null <see cref="Id"/> means create.</summary>
public sealed record CustomerInput(
    int? Id,
    string Name,
    string? Phone,
    string? ShareholderNo,
    string? Notes,
    bool IsActive);
