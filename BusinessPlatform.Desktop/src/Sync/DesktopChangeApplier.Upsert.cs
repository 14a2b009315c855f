using Npgsql;
using NpgsqlTypes;

namespace BusinessPlatform.Desktop.Sync;

public sealed partial class DesktopChangeApplier
{
    /// <summary>
    /// Writes one pulled row. A row that collides with a local row holding the same unique key under
    /// another Id replaces that row and is written again, once; any other failure ends the page.
    /// </summary>
    private static async Task UpsertAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string table, Guid id,
        string sql, string json, CancellationToken ct)
    {
        await Exec(conn, tx, "SAVEPOINT change_row", ct);
        try
        {
            await WriteAsync();
            await Exec(conn, tx, "RELEASE SAVEPOINT change_row", ct);
            return;
        }
        catch (PostgresException failure) when (failure.SqlState == PostgresErrorCodes.UniqueViolation
                                                && failure.ConstraintName is not null)
        {
            await Exec(conn, tx, "ROLLBACK TO SAVEPOINT change_row", ct);
            await Exec(conn, tx, "RELEASE SAVEPOINT change_row", ct);
            if (await RemoveUniqueDuplicateAsync(conn, tx, table, id, failure.ConstraintName, json, ct) == 0) throw;
        }

        await WriteAsync();

        async Task WriteAsync()
        {
            await using var cmd = new NpgsqlCommand(sql, conn, tx);
            cmd.Parameters.Add(new NpgsqlParameter("row", NpgsqlDbType.Jsonb) { Value = json });
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }
}
