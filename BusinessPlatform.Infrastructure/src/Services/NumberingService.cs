using System.Data;

using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;

using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Issues document numbers from a contiguous per-business, per-year sequence. The
/// sequence lives in <c>business_settings</c> under key <c>seq:{docType}:{year}</c> and
/// is incremented with a single atomic UPSERT
/// (<c>INSERT … ON CONFLICT … DO UPDATE … RETURNING</c>). Because PostgreSQL serializes
/// concurrent upserts on the conflicting row, two simultaneous allocations can never get
/// the same number, and the UPDATE branch only fires for the allocating transaction, so a
/// rolled-back transaction discards its own (never-committed) increment — that is what
/// keeps the numbering free of gaps.
/// </summary>
public sealed class NumberingService(AppDbContext db, ITenantContext tenant, ICurrentUser user, Application.Abstractions.IEditionInfo edition) : Application.Abstractions.INumberingService
{
    /// <inheritdoc />
    public async Task<string> NextAsync(string docType, DateOnly date, CancellationToken ct)
        => await NextAsync(docType, date, series: null, ct);

    /// <inheritdoc />
    public async Task<string> NextAsync(string docType, DateOnly date, string? series, CancellationToken ct)
    {
        // A replayed offline transaction takes the number its recording device already
        // printed on the receipt, so the document and the receipt carry the same
        // reference. Taken before any edition suffix below: the recorded value is used
        // exactly as it was handed out.
        if (ReplayScope() is { } replay && replay.TryTakeNumber(docType, out var recorded))
        {
            (Domain.Common.EntityIds.Current as RecordingEntityIdScope)?.RecordNumber(docType, recorded);
            // The recorded number is returned as-is, so it never claims a sequence value and the
            // counter is not advanced for a replayed document.
            return recorded;
        }

        var minted = await MintAsync(docType, date, series, ct);

        // Record the number that was minted, so a replay of this flow takes the same one
        // instead of claiming another.
        (Domain.Common.EntityIds.Current as RecordingEntityIdScope)?.RecordNumber(docType, minted);
        return minted;
    }

    /// <summary>The replay scope in force on this flow, looking through a recording wrapper.</summary>
    private static Domain.Common.ReplayEntityIdScope? ReplayScope()
        => Domain.Common.EntityIds.Current as Domain.Common.ReplayEntityIdScope
           ?? (Domain.Common.EntityIds.Current as Domain.Common.RecordingEntityIdScope)?.Inner
              as Domain.Common.ReplayEntityIdScope;

    private async Task<string> MintAsync(string docType, DateOnly date, string? series, CancellationToken ct)
    {
        var businessId = tenant.BusinessId;

        // The edition's series for this business is appended to any series the caller
        // passed, or used on its own when there is none.
        var editionSeries = edition.DocumentSeriesFor(businessId);
        if (!string.IsNullOrEmpty(editionSeries))
            series = string.IsNullOrEmpty(series) ? editionSeries : $"{series}-{editionSeries}";

        // The prefix a document prints before its number (INV, SI, PAY...) lives in
        // business_settings and is editable by the tenant, so read it from there rather
        // than hard-coding it. Falls back to the bare docType when nothing is set.
        var prefixKey = "numbering.prefix." + docType;
        // Query filters are bypassed because the lookup is already pinned to this business id
        // explicitly.
        var configuredPrefix = await db.BusinessSettings.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.BusinessId == businessId && s.Key == prefixKey)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(ct);
        // The configured prefix is trimmed so stray spaces never reach the printed number.
        var prefix = string.IsNullOrWhiteSpace(configuredPrefix) ? docType : configuredPrefix.Trim();

        if (!string.IsNullOrEmpty(series))
        {
            // A series keeps its own sequence, keyed «seq:{docType}:{series}:{year}», so
            // independent counters can never mint the same number; documents without a
            // series keep the plain sequence below.
            var seqNo = await ClaimAsync(businessId, $"seq:{docType}:{series}:{date.Year}", ct);
            // With series "A" and prefix "INV", the fifth claim in 2026 gives «A-INV-2026-0005»;
            // D4 pads to at least four digits, and 10000 prints in full.
            return $"{series}-{prefix}-{date.Year}-{seqNo:D4}";
        }

        // The year comes from the document date, so each calendar year restarts at 0001 under its
        // own key.
        var sequenceNo = await ClaimAsync(businessId, $"seq:{docType}:{date.Year}", ct);

        // Format as {prefix}-{Year}-{Seq} with a 4-digit zero-padded sequence, e.g.
        // «INV-2026-0001», «PAY-2026-0007».
        return $"{prefix}-{date.Year}-{sequenceNo:D4}";
    }

    /// <summary>Claims the next value of a business's sequence row, atomically and gap-free.</summary>
    private async Task<long> ClaimAsync(Guid businessId, string key, CancellationToken ct)
    {
        // The raw command shares the context's connection; opening it here is needed when EF Core
        // has not opened it yet.
        var connection = db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync(ct);

        await using var command = (NpgsqlCommand)connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO business_settings
                ("Id", "BusinessId", "Key", "Value", "CreatedAtUtc", "CreatedByUserId")
            VALUES (@id, @business, @key, '1', @now, @user)
            ON CONFLICT ("BusinessId", "Key") DO UPDATE
                SET "Value" = (CASE WHEN business_settings."Value" ~ '^[0-9]+$'
                                    THEN business_settings."Value"::bigint ELSE 0 END + 1)::text,
                    "UpdatedAtUtc" = @now,
                    "UpdatedByUserId" = @user
            RETURNING "Value"::bigint
            """;

        // Enlisting in the ambient transaction ties the increment to it: if that transaction rolls
        // back, the claimed number is released with it.
        if (db.Database.CurrentTransaction is { } currentTransaction)
            command.Transaction = (NpgsqlTransaction)currentTransaction.GetDbTransaction();

        command.Parameters.Add(new NpgsqlParameter("id", NpgsqlTypes.NpgsqlDbType.Uuid)
            { Value = Guid.CreateVersion7() });
        command.Parameters.Add(new NpgsqlParameter("business", NpgsqlTypes.NpgsqlDbType.Uuid)
            { Value = businessId });
        command.Parameters.Add(new NpgsqlParameter("key", NpgsqlTypes.NpgsqlDbType.Varchar)
            { Value = key });
        command.Parameters.Add(new NpgsqlParameter("now", NpgsqlTypes.NpgsqlDbType.TimestampTz)
            { Value = DateTimeOffset.UtcNow });
        command.Parameters.Add(new NpgsqlParameter("user", NpgsqlTypes.NpgsqlDbType.Uuid)
            { Value = user.UserId });

        var result = await command.ExecuteScalarAsync(ct);
        // RETURNING yields a single bigint row, so the scalar is never null and unboxes directly
        // to long; the first claim on a key inserts '1' and returns 1.
        return (long)result!;
    }
}
