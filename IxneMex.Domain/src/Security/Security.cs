/*
 * Holds users, roles and manager cards. Each User belongs to one Role, each Role lists its
 * permission keys as RolePermission rows, and each ManagerCard is tied to a user by UserId.
 * Passwords, card UIDs and PINs are stored only as hash strings, and users and cards each keep a
 * count of failed attempts and a time until which they are locked.
 */
namespace IxneMex.Domain.Security;

public class User
{
    public int Id { get; set; }
    public string UserName { get; set; } = "";
    public string FullName { get; set; } = "";
    public int RoleId { get; set; }
    /// <summary>
    /// null! leaves the property null when the object is built, even though its type says it is
    /// never null; it must be set or loaded before it is read.
    /// </summary>
    public Role Role { get; set; } = null!;
    public bool IsActive { get; set; } = true;
    public string PasswordHash { get; set; } = "";
    public int FailedLogins { get; set; }
    public DateTime? LockedUntilUtc { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    public string? PreferredLanguage { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

public class Role
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    public bool IsSystem { get; set; }
    public List<RolePermission> Permissions { get; set; } = [];
}

public class RolePermission
{
    public int Id { get; set; }
    public int RoleId { get; set; }
    /// <summary>
    /// Holds one key string, such as those listed in Permissions.All.
    /// </summary>
    public string Permission { get; set; } = "";
}

/// <summary>A manager's card: the card's UID and the PIN are kept only as hashes.</summary>
public class ManagerCard
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string UidHash { get; set; } = "";
    public string PinHash { get; set; } = "";
    public string Label { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public int FailedPins { get; set; }
    public DateTime? LockedUntilUtc { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    public string IssuedBy { get; set; } = "";
    public DateTime? RevokedAtUtc { get; set; }
}
