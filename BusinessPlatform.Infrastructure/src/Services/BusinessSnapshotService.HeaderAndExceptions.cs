using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BusinessSnapshotService
{
    /// <summary>
    /// Checks the staged rows against shared (non-tenant) tables they reference.
    /// A nullable link whose target is not present here is cleared; a required one
    /// refuses the import, because the row cannot stand without it.
    /// </summary>
    private async Task DetachMissingSharedReferencesAsync(
        List<(TenantTable Table, string Stage, List<string> Columns)> staged,
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        CancellationToken ct)
    {
        var stagedNames = staged.Select(s => s.Table.Name).ToHashSet(StringComparer.Ordinal);
        // Links between two staged tables are skipped here, since both sides arrive together in
        // the same restore.
        foreach (var fk in ForeignKeys().Where(fk => stagedNames.Contains(fk.From) && !stagedNames.Contains(fk.To)))
        {
            var (_, stage, columns) = staged.First(s => s.Table.Name == fk.From);
            // Only single-column links whose column was staged are checked; composite keys and
            // links to columns absent from the staged copy are left untouched.
            if (!fk.Columns.All(columns.Contains) || fk.Columns.Length != 1) continue;

            var column = Q(fk.Columns[0]);
            // A row is an orphan only when its link is set and no shared row matches it; null
            // links never count.
            var orphan = $"{column} IS NOT NULL AND NOT EXISTS (SELECT 1 FROM public.{Q(fk.To)} p WHERE p.{Q(fk.PrincipalColumns[0])} = {stage}.{column})";
            if (fk.Nullable)
            {
                // Clearing rather than deleting keeps the staged row, so only the broken link is
                // lost.
                await ExecAsync(conn, tx, $"UPDATE {stage} SET {column} = NULL WHERE {orphan}", ct);
            }
            else if (await ScalarLongAsync(conn, tx, "SELECT count(*) FROM " + stage + " WHERE " + orphan, ct) > 0)
            {
                throw new BusinessSnapshotException("The snapshot needs shared data (" + fk.To + ") that is not present here.");
            }
        }
    }
}

/// <summary>
/// The manifest at the root of a snapshot archive.
/// </summary>
public sealed record BusinessSnapshotHeader(
    string Format,
    int Version,
    Guid BusinessId,
    Guid OwnerUserId,
    string BusinessName,
    DateTimeOffset ExportedAtUtc,
    string LastMigration,
    IReadOnlyList<string> Tables);

public class BusinessSnapshotException : Exception
{
    public BusinessSnapshotException(string message) : base(message)
    {
    }
}

/// <summary>
/// The snapshot was made by a newer build; <see cref="Missing"/> lists what this one lacks.
/// </summary>
public sealed class BusinessSnapshotTooNewException : BusinessSnapshotException
{
    /// <summary>
    /// Stable code callers can match on instead of the message text.
    /// </summary>
    public const string Code = "update_required";

    public BusinessSnapshotTooNewException(IReadOnlyList<string> missing)
        : base("This Bisnesy is older than the one that made the snapshot. Update it first, then try again.")
    {
        // Lists what this build lacks to read the snapshot.
        Missing = missing;
    }

    public IReadOnlyList<string> Missing { get; }
}
