using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxneMex.Infrastructure.Data;

/// <summary>Persists the connection to %ProgramData% so the machine can reach the central DB
/// without a per-user login. The password is DPAPI-encrypted (LocalMachine scope), so any account
/// on this machine can decrypt it.</summary>
[SupportedOSPlatform("windows")]
public sealed class ConnectionConfigStore
{
    /// <summary>Env var holding an unencrypted SQL connection string, for environments that have
    /// no <c>connection.json</c> and no UI to write one.</summary>
    public const string EnvironmentVariable = "NVP_CONNECTION";

    public string Folder { get; }
    public string FilePath => Path.Combine(Folder, "connection.json");

    public ConnectionConfigStore(string? folder = null)
    {
        Folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MELVATRO", "POS");
    }

    /// <summary>The raw connection string from the environment, or null when unset.</summary>
    public static string? FromEnvironment()
        => Environment.GetEnvironmentVariable(EnvironmentVariable) is { Length: > 0 } cs ? cs : null;

    public ConnectionSettings? Load()
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(FilePath));
            if (dto is null || string.IsNullOrWhiteSpace(dto.Server) || string.IsNullOrWhiteSpace(dto.Database)) return null;
            string? pwd = null;
            if (!dto.WindowsAuth && dto.ProtectedPassword is { Length: > 0 } p)
            {
                pwd = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(p), Entropy, DataProtectionScope.LocalMachine));
            }
            return new ConnectionSettings(dto.Server, dto.Database, dto.WindowsAuth, dto.SqlUser, pwd);
        }
        catch (Exception ex) when (ex is JsonException or CryptographicException or FormatException or IOException)
        {
            return null; // corrupt/foreign file → treat as unconfigured
        }
    }

    public void Save(ConnectionSettings s)
    {
        Directory.CreateDirectory(Folder);
        var dto = new Dto
        {
            Server = s.Server.Trim(),
            Database = s.Database.Trim(),
            WindowsAuth = s.WindowsAuth,
            SqlUser = s.WindowsAuth ? null : s.SqlUser,
            ProtectedPassword = s.WindowsAuth || string.IsNullOrEmpty(s.SqlPassword)
                ? null
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s.SqlPassword), Entropy, DataProtectionScope.LocalMachine)),
        };
        File.WriteAllText(FilePath, JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("IXNEMEX connection v1");

    private sealed class Dto
    {
        public string Server { get; set; } = "";
        public string Database { get; set; } = "";
        public bool WindowsAuth { get; set; } = true;
        public string? SqlUser { get; set; }
        public string? ProtectedPassword { get; set; }
    }
}
