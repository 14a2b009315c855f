/*
 * Records for a page of row changes, each naming a table, an id, a deletion flag and an optional
 * JSON row.
 */
using System.Text.Json;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Row defaults to null, so a change can be built from just its table, id and deletion flag.
/// </summary>
public sealed record DesktopChange(string Table, Guid Id, bool Deleted, JsonElement? Row = null);
public sealed record DesktopChangePage(IReadOnlyList<DesktopChange> Changes, string Cursor, bool More, string? MediaPrefix = null, long? Version = null);
