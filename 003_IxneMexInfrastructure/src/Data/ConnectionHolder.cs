namespace IxneMex.Infrastructure.Data;

/// <summary>Mutable connection string shared by the context factory.</summary>
public sealed class ConnectionHolder
{
    public string? ConnectionString { get; set; }
}
