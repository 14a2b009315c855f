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
