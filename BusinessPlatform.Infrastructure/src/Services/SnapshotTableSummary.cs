/*
 * Per-table snapshot summary: name, row count, and an optional last-change time.
 */
namespace BusinessPlatform.Infrastructure.Services;

public sealed record SnapshotTableSummary(string Table, long Rows, DateTimeOffset? LastChangedUtc);
