using System;

namespace BusinessPlatform.Infrastructure.GoogleDrive;

/// <summary>
/// One Drive backup entry; CreatedAtUtc is the file's creation time, SizeBytes its size in bytes.
/// </summary>
public sealed record DriveCopyDto(
    string Id,
    string Name,
    long SizeBytes,
    DateTimeOffset CreatedAtUtc);

/// <summary>Result returned from a Drive import, with the source file's timestamp.</summary>
public sealed record DriveRestoreResult(
    DateTimeOffset RestoredFrom,
    string BusinessName);

/// <summary>What the settings page shows about a business's Drive backup.</summary>
public sealed record DriveStatusDto(
    bool IsConfigured,
    bool Connected,
    bool NeedsReconnect,
    string? AccountEmail,
    DateTimeOffset? ConnectedAtUtc,
    DateTimeOffset? LastBackupAtUtc,
    long? LastBackupBytes,
    DateTimeOffset? NextAttemptAtUtc,
    bool RunRequested,
    string? LastError,
    DateTimeOffset? LastErrorAtUtc,
    int Keep);
