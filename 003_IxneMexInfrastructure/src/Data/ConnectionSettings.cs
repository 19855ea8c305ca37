using Microsoft.Data.SqlClient;

namespace IxneMex.Infrastructure.Data;

/// <summary>Everything needed to reach the central SQL Server database, with either Windows
/// authentication or SQL authentication.</summary>
public sealed record ConnectionSettings(
    string Server,
    string Database,
    bool WindowsAuth,
    string? SqlUser,
    string? SqlPassword)
{
    public string ToConnectionString()
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = Server.Trim(),
            InitialCatalog = Database.Trim(),
            // Internal store LAN: encrypt the channel but don't require a CA-issued cert.
            TrustServerCertificate = true,
            Encrypt = true,
            ConnectTimeout = 8,
            ApplicationName = "IXNEMEX",
        };
        if (WindowsAuth)
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.UserID = SqlUser ?? "";
            b.Password = SqlPassword ?? "";
        }
        return b.ConnectionString;
    }
}
