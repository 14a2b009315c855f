namespace BusinessPlatform.Infrastructure.Persistence;

using Npgsql;

/// <summary>
/// Cluster-wide mutual exclusion over a single transaction. The lock lives on a dedicated
/// connection held for the whole callback; the callback gets no connection of its own, so
/// any EF operation in it acquires a second connection from the pool.
/// </summary>
public static class ClusterLock
{
    /// <summary>Runs once if the slot is free; returns false when another worker holds it.</summary>
    public static Task<bool> TryRunAsync(
        NpgsqlDataSource db,
        string job,
        Func<CancellationToken, Task> work,
        CancellationToken ct)
        => RunCoreAsync(db, job, work, wait: false, ct);

    /// <summary>Waits its turn and runs.</summary>
    public static Task RunAsync(
        NpgsqlDataSource db,
        string job,
        Func<CancellationToken, Task> work,
        CancellationToken ct)
        => RunCoreAsync(db, job, work, wait: true, ct);

    private static async Task<bool> RunCoreAsync(
        NpgsqlDataSource db,
        string job,
        Func<CancellationToken, Task> work,
        bool wait,
        CancellationToken ct)
    {
        // The connection and transaction are disposed together on exit, which releases the
        // transaction-scoped advisory lock even when the commit is skipped or fails.
        await using var connection = await db.OpenConnectionAsync(ct);
        await using var tx = await connection.BeginTransactionAsync(ct);

        async Task<bool> Acquire()
        {
            // Both forms hash the namespaced key to a 64-bit lock id and hold it only until this
            // transaction ends.
            var query = wait
                ? "SELECT pg_advisory_xact_lock(hashtextextended(@k, 0))"
                : "SELECT pg_try_advisory_xact_lock(hashtextextended(@k, 0))";
            await using var cmd = new NpgsqlCommand(query, connection, tx);

            // Namespaced so job names cannot collide with other advisory locks.
            cmd.Parameters.AddWithValue("k", $"job:{job}");

            if (wait)
            {
                // Zero disables the command timeout, so a waiting caller blocks until the holder's
                // transaction ends or the token is cancelled.
                cmd.CommandTimeout = 0;
                await cmd.ExecuteNonQueryAsync(ct);
                return true;
            }

            var result = await cmd.ExecuteScalarAsync(ct);
            // The try form returns a boolean; anything other than true counts as not acquired.
            return result is true;
        }

        var skipped = false;
        Exception? failure = null;
        try
        {
            if (!await Acquire())
            {
                skipped = true;
            }
            else
            {
                // The work's exception is captured rather than thrown, so the commit below still
                // runs and the lock is released before the error surfaces.
                try
                {
                    await work(ct);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }

                try
                {
                    // Uses CancellationToken.None so a cancelled caller still ends the
                    // transaction; commit errors are swallowed because disposal releases the lock
                    // anyway.
                    await tx.CommitAsync(CancellationToken.None);
                }
                catch (NpgsqlException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        if (failure is not null)
        {
            // Rethrows with the original stack trace, so callers see the work's exception and not
            // this wrapper.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Returns false only when the try form found the slot taken; the waiting form always
        // returns true or throws.
        return !skipped;
    }
}
