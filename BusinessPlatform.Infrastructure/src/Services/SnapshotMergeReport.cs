/*
 * Merge result holding per-table counts, conflicts with a separately supplied total, and optional
 * duplicates.
 */
namespace BusinessPlatform.Infrastructure.Services;

public sealed record SnapshotMergeReport(
    IReadOnlyList<SnapshotMergeTableCount> Tables,
    IReadOnlyList<SnapshotMergeConflict> Conflicts,
    int ConflictTotal,
    IReadOnlyList<SnapshotDuplicate>? Duplicates = null)
{
    /// <summary>
    /// Both totals are recomputed over Tables on every read.
    /// </summary>
    public int Inserted => Tables.Sum(t => t.Inserted);
    public int Updated => Tables.Sum(t => t.Updated);
}
