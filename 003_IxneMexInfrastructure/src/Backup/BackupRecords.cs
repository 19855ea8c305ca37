/*
 * Immutable records that carry backup data between layers and hold no logic of their own.
 * BackupStatus nests the shared BackupSettings and, when one exists, the last successful
 * BackupLogRow, so one value describes the whole status view. BackupFileRow pairs a file's
 * location and size with its header, or with a null header and a Problem text when the file can't
 * be restored. Being positional records, they all compare by value.
 */
namespace IxneMex.Infrastructure.Backup;

using IxneMex.Application.Backup;
using IxneMex.Domain.Platform;

/// <summary>
/// Backup/restore settings. The password is not kept here.
/// </summary>
public sealed record BackupSettings(
    string Folder,                  // shared folder path (network share on the other device)
    string Folder2,                 // second destination
    int Keep,                       // retention by date - same value for every device
    TimeOnly DailyAt,               // daily backup time the SERVER runs
    bool Enabled);

/// <summary>The common settings, whether this device is the one that runs
/// automatic backup, which one, and the password state.</summary>
public sealed record BackupStatus(
    BackupSettings Settings,
    bool IsServer,                  // this device does the automatic daily run
    string ServerMachine,           // which machine that is
    bool PasswordSet,               // someone already set it (not HOW it's kept)
    bool PasswordHere,              // enough to back up/restore FROM THIS device
    BackupLogRow? LastOk);          // last good backup

/// <summary>
/// One row of the backup log, one per attempt. Ok and Error are separate fields: nothing here
/// forces Error to be set only on failure, or AtUtc to carry a UTC DateTimeKind, so whoever builds
/// the row must keep both consistent.
/// </summary>
public sealed record BackupLogRow(
    long Id,
    DateTime AtUtc,
    BackupKind Kind,
    string Machine,
    string UserName,
    string Path,
    long Size,
    int DurationMs,
    bool Ok,
    string? Error);

/// <summary>
/// One backup file found on disk, described by its own header.
/// </summary>
public sealed record BackupFileRow(
    string Path,
    string FileName,
    string Folder,
    long Size,
    BackupHeader? Header,           // null = not one of ours, or unreadable
    string? Problem);               // why it isn't restorable, when it isn't

/// <summary>A removable drive, with how much room is free.</summary>
public sealed record RemovableDrive(string Root, string Label, long FreeBytes);
