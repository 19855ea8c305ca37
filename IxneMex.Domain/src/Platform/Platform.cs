/*
 * Holds platform records: key-value settings, tills that number their own invoices, the audit
 * trail and the log of backup runs. AuditEntry and BackupLog have no navigation properties; they
 * name users and terminals only by id or by name.
 */
namespace IxneMex.Domain.Platform;

/// <summary>One key-value setting (table AppSettings).</summary>
public class AppSetting
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>A till registered by its machine; it numbers its own invoices.</summary>
public class Terminal
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string MachineName { get; set; } = "";
    public DateTime? LastSeenUtc { get; set; }
    public string? AppVersion { get; set; }
    /// <summary>
    /// Starts at 1, so a newly registered till begins its numbering at 1.
    /// </summary>
    public long NextInvoiceNumber { get; set; } = 1;
}

public class AuditEntry
{
    public long Id { get; set; }
    public DateTime AtUtc { get; set; }
    public int? UserId { get; set; }
    public string? UserName { get; set; }
    public string? TerminalCode { get; set; }
    public string Action { get; set; } = "";
    public string? Entity { get; set; }
    public string? EntityId { get; set; }
    public string? Details { get; set; }
    public int? ApprovedByUserId { get; set; }
}

/// <summary>
/// ManualBackup is member 0, so it is the kind of a log entry whose kind is never set.
/// </summary>
public enum BackupKind { ManualBackup, Daily, Safety, Restore, Copy }

public class BackupLog
{
    public long Id { get; set; }
    public DateTime AtUtc { get; set; }
    public BackupKind Kind { get; set; }
    public string Machine { get; set; } = "";
    public string? UserName { get; set; }
    public string? Path { get; set; }
    public long Size { get; set; }
    public int DurationMs { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
}
