using Microsoft.Extensions.Logging;
using Npgsql;

namespace BusinessPlatform.Desktop.Licensing;

/// <summary>
/// Writes and reads the high-water mark of licence time seen against the local
/// PostgreSQL engine, in the separate host-owned desktop schema (never tenant-visible).
///
/// This is one layer of rollback protection, not the whole of it:
/// the local mirror alone is itself a file the user could delete or restore. The
/// signed licence certificate carries its own embedded high-water mark, which is
/// what genuinely survives that kind of attack; this mirror just makes the check
/// work when the app is offline and has no certificate against which to compare
/// anything. Both are consulted; neither is a substitute for the other.
/// </summary>
public sealed class LicenseClockMirror
{
    private NpgsqlDataSource dataSource;
    private ILogger? log;
    /// <summary>
    /// Volatile so a check on another thread sees the flag once it is set; two threads may both run
    /// the DDL, which the IF NOT EXISTS clauses allow.
    /// </summary>
    private volatile bool _ready;

    public LicenseClockMirror(NpgsqlDataSource dataSource, ILogger? log = null)
    {
        this.dataSource = dataSource; this.log = log;
    }

    /// <summary>
    /// Creates the schema and table on first use. The CHECK (id = 1) keeps the table to a single
    /// row.
    /// </summary>
    private void Ensure(NpgsqlConnection conn)
    {
        if (_ready) return;

        using var cmd = conn.CreateCommand();
        cmd.CommandTimeout = 10;
        cmd.CommandText = """
            CREATE SCHEMA IF NOT EXISTS desktop;
            CREATE TABLE IF NOT EXISTS desktop.license_clock (
                id int PRIMARY KEY DEFAULT 1 CHECK (id = 1),
                latest_seen_utc timestamptz NOT NULL);
            """;
        cmd.ExecuteNonQuery();
        // Set only after the DDL succeeds, so a failed attempt is retried on the next call.
        _ready = true;
    }

    public DateTimeOffset? Read()
    {
        if (dataSource is null) return null;
        try
        {
            using var conn = dataSource.OpenConnection();
            Ensure(conn);

            using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = 10;
            cmd.CommandText = "SELECT latest_seen_utc FROM desktop.license_clock WHERE id = 1";
            // No row yet yields null. The driver returns timestamptz as a DateTime; it is marked
            // UTC so the offset is zero.
            return cmd.ExecuteScalar() is DateTime value
                ? new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc))
                : (DateTimeOffset?)null;
        }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException or TimeoutException)
        {
            log?.LogWarning(ex, "Licence clock mirror could not be read.");
            return null;
        }
    }

    public void Record(DateTimeOffset seen)
    {
        if (dataSource is null) return;
        try
        {
            using var conn = dataSource.OpenConnection();
            Ensure(conn);

            using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = 10;

            // GREATEST, not assignment: the mark never moves backwards, so a wrong
            // clock setting once cannot drag the floor down with it and lock the
            // legitimate clock out as well.
            cmd.CommandText = """
                INSERT INTO desktop.license_clock (id, latest_seen_utc) VALUES (1, @t)
                ON CONFLICT (id) DO UPDATE SET latest_seen_utc = GREATEST(desktop.license_clock.latest_seen_utc, EXCLUDED.latest_seen_utc)
                """;
            // Stored in UTC. For example, a value at 10:00 +02:00 is written as 08:00 UTC.
            cmd.Parameters.AddWithValue("t", seen.UtcDateTime);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException or TimeoutException)
        {
            log?.LogWarning(ex, "Licence clock mirror could not be written.");
        }
    }
}
