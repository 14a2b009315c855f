using System.Data.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Npgsql;

namespace BusinessPlatform.Api.Desktop;

/// <summary>
/// Writes the receipt of a replayed desktop command inside the transaction that applies it, so the
/// receipt and the business rows commit or roll back together. Each commit of the one request is
/// its own part, starting at zero; a part that arrives again hits the unique index on
/// (BusinessId, CommandId, Part).
/// </summary>
public sealed class ReplayReceiptHook(Guid commandId, Guid businessId) : ISyncCommitHook
{
    private int _part;

    public async Task OnCommittingAsync(DbTransaction transaction, CancellationToken ct)
    {
        await using var command = new NpgsqlCommand("""
            INSERT INTO public.desktop_sync_receipts ("Id", "CommandId", "Part", "BusinessId", "AppliedAtUtc")
            VALUES (@id, @command, @part, @b, now())
            """, (NpgsqlConnection)transaction.Connection!, (NpgsqlTransaction)transaction);
        command.Parameters.AddWithValue("id", Guid.CreateVersion7());
        command.Parameters.AddWithValue("command", commandId);
        command.Parameters.AddWithValue("part", Interlocked.Increment(ref _part) - 1);
        command.Parameters.AddWithValue("b", businessId);
        await command.ExecuteNonQueryAsync(ct);
    }
}
