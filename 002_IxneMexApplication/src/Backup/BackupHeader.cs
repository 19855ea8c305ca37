namespace IxneMex.Application.Backup;

/// <summary>
/// What stands in the front of the backup file. The password does not unlock this: anyone can look at the
/// info without the key.
/// </summary>
public sealed record BackupHeader(
    int Version,
    DateTime CreatedUtc,
    string StoreName,
    string Database,
    string AppVersion,
    string Kind,
    string Machine,
    long PlainSize,
    string Sha256,
    string Salt,
    int Iterations,
    int ChunkSize,
    string NoncePrefix);
