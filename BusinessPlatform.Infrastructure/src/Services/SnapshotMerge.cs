using System.IO.Compression;
using System.Text.Json;
using BusinessPlatform.Domain.Enums;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Options for merging another instance's snapshot into the live database:
/// the conflict rule, which side is the main one, whether user ids are mirrored
/// through an optional user map, an optional media path remap, an optional
/// limit on unpacked size, and whether the run is a dry run.
/// </summary>
public sealed record SnapshotMergeOptions(
    SnapshotMergeRule Rule = SnapshotMergeRule.NewerWins,
    bool SourceIsMain = true,
    bool Mirror = false,
    IReadOnlyDictionary<Guid, Guid>? UserMap = null,
    string? MediaFrom = null,
    string? MediaTo = null,
    long? MaxUnpackedBytes = null,
    bool DryRun = false);

/// <summary>Per-table disposition counts.</summary>
public sealed record SnapshotMergeTableCount(
    string Table, int Inserted, int Updated, int Same, int Kept, int Conflicts);

/// <summary>
/// One conflict reported during a merge, tied to a table and row id; Kind and Detail are free text,
/// so callers should not rely on fixed values. Unlike the records around it, this one carries no
/// defaults and every field must be given, so adding a field breaks each place that builds one.
/// </summary>
public sealed record SnapshotMergeConflict(string Table, Guid Id, string Kind, string Detail);

/// <summary>Same document on both sides with DIFFERENT contents.</summary>
public sealed record SnapshotDuplicate(
    string Table,
    Guid IncomingId,
    Guid ExistingId,
    SnapshotDocBrief Incoming,
    SnapshotDocBrief Existing,
    bool Sure = false);

/// <summary>A document at exactly one side of the duplicate coordinate.</summary>
public sealed record SnapshotDocBrief(
    string Number,
    DateOnly Date,
    string Party,
    decimal Amount,
    int Items,
    DateTimeOffset? CreatedAtUtc);
