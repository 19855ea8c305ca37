namespace IxneMex.Desktop.ViewModels;

/// <summary>A stored backup file row.</summary>
/// <param name="Row">The underlying backup index row</param>
/// <param name="Date">Formatted backup date</param>
/// <param name="Kind">Full, database only or files only</param>
/// <param name="Size">Human-readable size</param>
/// <param name="Store">The naming store code</param>
/// <param name="Folder">The machine folder inside the backup root</param>
/// <param name="Bad">The file is missing, not this store's, or unverified</param>
public sealed record BackupFileItem(IxneMex.Infrastructure.Backup.BackupFileRow Row, string Date,
    string Kind, string Size, string Store, string Folder, bool Bad);

/// <summary>A network terminal from the latest health snapshot.</summary>
public sealed record TerminalItem(string Code, string Machine, string LastSeen, string Version, bool IsServer);

/// <summary>A line in the shared backup run log.</summary>
public sealed record BackupLogItem(string Time, string Kind, string Machine, string User,
    string Size, string Result, bool Ok);
