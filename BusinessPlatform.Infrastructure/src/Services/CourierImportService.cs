using System.Text;
using System.Text.RegularExpressions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Storage for the bulk courier-file importer. The browser streams parsed courier rows to us in fixed-size chunks;
/// we key each consignment on BusinessId+Courier+ConsignmentKey.
/// Every chunk is one multi-row <c>INSERT … ON CONFLICT DO UPDATE</c> carrying an outcome-rank guard, so the
/// import is idempotent, safe to resend after a dropped connection, and never downgrades a parcel's status.
/// Chunks are written independently, so a batch may end up Failed/"aborted" while the parcels of its earlier
/// chunks stay upserted.
/// </summary>
public sealed class CourierImportService : ICourierImportService
{
    /// <summary>
    /// MaxChunk bounds the parameters in the single INSERT (see UpsertChunkAsync).
    /// </summary>
    private const int MaxChunk = 500;
    private const int MaxBatchRows = 50_000;
    private const int MaxReportJson = 16_000;

    // Column lists for the raw multi-row INSERT below — Columns must follow the order of BuildRow's 31 values.
    private static readonly string[] Columns =
    [
        "Id", "BusinessId", "Courier", "ConsignmentNo", "ConsignmentKey", "TrackingCode", "InvoiceNo",
        "RecipientName", "PhoneRaw", "PhoneNormalized", "PhoneValid", "Address", "District", "Thana",
        "RawStatus", "ApprovalStatus", "PaymentStatus", "Outcome", "OutcomeRank", "OrderedAt", "DeliveredAt",
        "CodAmount", "DeliveryCharge", "CodCharge", "Rider", "Note", "ImportBatchId",
        "CreatedAtUtc", "CreatedByUserId", "UpdatedAtUtc", "UpdatedByUserId"
    ];

    private static readonly string[] UpdateColumns =
    [
        "TrackingCode", "InvoiceNo", "RecipientName", "PhoneRaw", "PhoneNormalized", "PhoneValid", "Address",
        "District", "Thana", "RawStatus", "ApprovalStatus", "PaymentStatus", "Outcome", "OutcomeRank",
        "OrderedAt", "DeliveredAt", "CodAmount", "DeliveryCharge", "CodCharge", "Rider", "Note", "ImportBatchId",
        "UpdatedAtUtc", "UpdatedByUserId"
    ];

    /// <summary>
    /// The pattern is 01, then an operator digit from 3 to 9, then eight digits: 11 digits in all.
    /// </summary>
    private static readonly Regex BdMobileRegex = new("^01[3-9]\\d{8}$", RegexOptions.Compiled);

    private readonly AppDbContext _db;
    private readonly ITenantContext _tenant;
    private readonly ICurrentUser _user;

    public CourierImportService(AppDbContext db, ITenantContext tenant, ICurrentUser user)
    {
        _db = db;
        _tenant = tenant;
        _user = user;
    }

    public async Task<Result<CourierImportBatchDto>> StartAsync(StartCourierImport input, CancellationToken ct)
    {
        if (!Enum.TryParse<CourierProvider>(input.Courier, true, out var courier))
            return Error.Validation($"Unknown courier '{input.Courier}'.");
        // Zero rows is allowed. The cap of 50,000 counts the rows declared by the client, not the
        // chunks that are actually sent.
        if (input.TotalRows is < 0 or > MaxBatchRows)
            return Error.Validation($"Import at most {MaxBatchRows:N0} rows per file.");
        if (input.Skipped < 0 || input.DuplicatesInFile < 0 || input.FileSizeBytes < 0)
            return Error.Validation("Row counters cannot be negative.");

        var batch = new CourierImportBatch
        {
            Courier = courier,
            FileName = Truncate(input.FileName?.Trim(), 200),
            FileSizeBytes = input.FileSizeBytes,
            TotalRows = input.TotalRows,
            Skipped = input.Skipped,
            DuplicatesInFile = input.DuplicatesInFile,
            Status = CourierImportStatus.Running,
            ReportJson = Truncate(input.ReportJson, MaxReportJson)
        };
        _db.CourierImportBatches.Add(batch);
        await _db.SaveChangesAsync(ct);
        return Result.Success(Map(batch));
    }

    /// <summary>
    /// Upserts one chunk. Rows are sorted by CanonicalKey before the insert, so two concurrent chunks lock
    /// the same index entries in the same order.
    /// </summary>
    public async Task<Result<CourierChunkResult>> IngestChunkAsync(Guid batchId, IReadOnlyList<CourierRowInput> rows, CancellationToken ct)
    {
        var batch = await _db.CourierImportBatches.FirstOrDefaultAsync(b => b.Id == batchId, ct);
        if (batch is null)
            return Error.NotFound("Import batch not found.");
        // Once a batch is finished or aborted, late or resent chunks are refused so they cannot
        // stamp rows with a closed batch.
        if (batch.Status != CourierImportStatus.Running)
            return Error.Conflict("This import is already closed. Start a new import instead of resending chunks.");
        // An empty chunk is accepted as a no-op only after the batch is confirmed to be running.
        if (rows is null || rows.Count == 0)
            return Result.Success(new CourierChunkResult(0, 0));
        if (rows.Count > MaxChunk)
            return Error.Validation($"Send at most {MaxChunk} rows per chunk.");

        var businessId = _tenant.BusinessId;
        // A single timestamp and user are applied to every row of the chunk for both the created
        // and the updated columns. On conflict only the updated pair is overwritten.
        var now = DateTimeOffset.UtcNow;
        var userId = _user.UserId;

        var data = new List<object?[]>(rows.Count);
        var rejected = 0;
        // Sorting by the upper-cased key keeps the lock order the same across chunks. Rows
        // rejected by BuildRow are dropped from the sequence without changing the order of the
        // others.
        // Rows sharing a ConsignmentKey are merged into one, keeping the row with the higher outcome rank.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var r in rows.OrderBy(r => CanonicalKey(r.ConsignmentNo), StringComparer.Ordinal))
        {
            var row = BuildRow(r, batch, businessId, now, userId);
            if (row is null) { rejected++; continue; }
            var rowKey = (string)row[4]!;
            if (seen.TryGetValue(rowKey, out var at))
            {
                if ((int)row[18]! >= (int)data[at][18]!) data[at] = row;
            }
            else
            {
                seen[rowKey] = data.Count;
                data.Add(row);
            }
        }

        var written = data.Count == 0 ? 0 : await UpsertChunkAsync(data, ct);
        return Result.Success(new CourierChunkResult(written, rejected));
    }

    public async Task<Result<CourierFinishResult>> FinishAsync(Guid batchId, FinishCourierImport input, CancellationToken ct)
    {
        var batch = await _db.CourierImportBatches.FirstOrDefaultAsync(b => b.Id == batchId, ct);
        if (batch is null)
            return Error.NotFound("Import batch not found.");
        // A repeated finish returns the counters stored the first time and ignores the new input,
        // so a client retry cannot change them.
        if (batch.Status == CourierImportStatus.Completed)
            return Result.Success(new CourierFinishResult(batch.Written, batch.Accepted));
        if (batch.Status == CourierImportStatus.Failed)
            return Error.Conflict("This import was aborted and cannot be finished.");

        batch.Status = CourierImportStatus.Completed;
        // Counts reported by the client are clamped at zero but not checked against TotalRows.
        batch.Written = Math.Max(0, input.Written);
        batch.Accepted = Math.Max(0, input.Accepted);
        batch.FinishedAtUtc = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        return Result.Success(new CourierFinishResult(batch.Written, batch.Accepted));
    }

    public async Task<Result> AbortAsync(Guid batchId, AbortCourierImport input, CancellationToken ct)
    {
        var batch = await _db.CourierImportBatches.FirstOrDefaultAsync(b => b.Id == batchId, ct);
        if (batch is null)
            return Result.Failure(Error.NotFound("Import batch not found."));
        // Aborting a batch that is not running is a successful no-op, so a finished import is
        // never turned into Failed.
        if (batch.Status != CourierImportStatus.Running)
            return Result.Success();

        batch.Status = CourierImportStatus.Failed;
        // The reason is capped at 1000 characters. A blank reason is stored as "Aborted.".
        batch.Error = Truncate(string.IsNullOrWhiteSpace(input.Reason) ? "Aborted." : input.Reason!.Trim(), 1000);
        batch.FinishedAtUtc = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<IReadOnlyList<CourierImportBatchDto>> ListBatchesAsync(int take, CancellationToken ct)
    {
        // Any request outside 1..50 falls back to 20, not to the nearest bound.
        var n = take is < 1 or > 50 ? 20 : take;
        var items = await _db.CourierImportBatches.AsNoTracking()
            .OrderByDescending(b => b.CreatedAtUtc)
            .Take(n)
            .ToListAsync(ct);
        return items.Select(Map).ToList();
    }

    public async Task<Result> DeleteBatchAsync(Guid batchId, CancellationToken ct)
    {
        var batch = await _db.CourierImportBatches.FirstOrDefaultAsync(b => b.Id == batchId, ct);
        if (batch is null)
            return Result.Failure(Error.NotFound("Import batch not found."));

        // Consignments of this batch that belong to a courier account are not this batch's to delete; clear the
        // pointer and leave the consignment alone. The rest is this batch's own uploaded consignments.
        await _db.CourierConsignments
            .Where(c => c.ImportBatchId == batchId && c.CourierAccountId != null)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.ImportBatchId, (Guid?)null), ct);
        // This must run after the update above. Otherwise it would also delete consignments that
        // belong to courier accounts.
        await _db.CourierConsignments
            .Where(c => c.ImportBatchId == batchId)
            .ExecuteDeleteAsync(ct);
        // The batch row is removed last, after no consignment points at it any more.
        _db.CourierImportBatches.Remove(batch);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<Result<WipeCourierDataResult>> WipeAsync(CancellationToken ct)
    {
        // Parcels that belong to a courier account keep their row — only the stamp of the batch that
        // inserted them goes away.
        await _db.CourierConsignments
            .Where(c => c.CourierAccountId != null && c.ImportBatchId != null)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.ImportBatchId, (Guid?)null), ct);
        // Every consignment without a courier account is deleted, whatever its batch, including
        // rows whose ImportBatchId is null.
        var parcels = await _db.CourierConsignments
            .Where(c => c.CourierAccountId == null)
            .ExecuteDeleteAsync(ct);
        // Batches are deleted only after every remaining consignment has had its pointer cleared.
        // The returned counts are the deleted parcel and batch rows.
        var batches = await _db.CourierImportBatches.ExecuteDeleteAsync(ct);
        return Result.Success(new WipeCourierDataResult(parcels, batches));
    }

    /// <summary>
    /// Builds one INSERT row, or null when the row is unusable (no consignment number, no usable phone, or an
    /// amount outside 0..999,999,999,999). The phone is normalised to the 11-digit BD form; a number that cannot
    /// be normalised but has at least 9 digits keeps its digits with PhoneValid=false.
    /// </summary>
    private static object?[]? BuildRow(CourierRowInput r, CourierImportBatch batch, Guid businessId, DateTimeOffset now, Guid userId)
    {
        var consignmentNo = r.ConsignmentNo?.Trim();
        // A number longer than 64 characters is rejected rather than cut. This means the
        // 64-character cut in CanonicalKey never applies to rows built here.
        if (string.IsNullOrEmpty(consignmentNo) || consignmentNo.Length > 64)
            return null;
        var key = CanonicalKey(consignmentNo);
        if (string.IsNullOrEmpty(key))
            return null;

        // The Phone field is used first for normalisation, while the stored raw column uses
        // PhoneRaw first.
        var phone = ResolvePhone(r.Phone ?? r.PhoneRaw);
        if (phone is null)
            return null;
        if (phone.Value.Number.Length > 32)
            return null;

        // A null amount passes these checks, because a relational pattern never matches null. It
        // is stored as NULL.
        if (r.CodAmount is < 0 or > 999_999_999_999m) return null;
        if (r.DeliveryCharge is < 0 or > 999_999_999_999m) return null;
        if (r.CodCharge is < 0 or > 999_999_999_999m) return null;

        var outcome = ResolveOutcome(r.DeliveryStatus, r.ApprovalStatus);

        return
        [
            Guid.CreateVersion7(),
            businessId,
            (int)batch.Courier,
            consignmentNo,
            key,
            Truncate(r.TrackingCode?.Trim(), 64),
            Truncate(r.InvoiceNo?.Trim(), 64),
            Truncate(CleanName(r.RecipientName), 120),
            Truncate((r.PhoneRaw ?? r.Phone)?.Trim(), 32),
            phone.Value.Number,
            phone.Value.Valid,
            Truncate(r.Address?.Trim(), MaxChunk),
            Truncate(r.District?.Trim(), 80),
            Truncate(r.Thana?.Trim(), 80),
            Truncate(r.DeliveryStatus?.Trim(), 120),
            Truncate(r.ApprovalStatus?.Trim(), 120),
            Truncate(r.PaymentStatus?.Trim(), 120),
            (int)outcome,
            OutcomeRank(outcome),
            r.OrderedAt?.ToUniversalTime(),
            r.DeliveredAt?.ToUniversalTime(),
            r.CodAmount,
            r.DeliveryCharge,
            r.CodCharge,
            Truncate(r.Rider?.Trim(), 120),
            Truncate(r.Note?.Trim(), MaxChunk),
            batch.Id,
            now,
            userId,
            now,
            userId
        ];
    }

    /// <summary>
    /// <c>INSERT … ON CONFLICT DO UPDATE</c> over the whole chunk. The WHERE guard on the update keeps a row
    /// whose stored outcome ranks higher unchanged. Parameters are strongly typed per column so null values
    /// still carry their column type, which is why this goes through NpgsqlCommand.
    /// </summary>
    private async Task<int> UpsertChunkAsync(List<object?[]> rows, CancellationToken ct)
    {
        var columnList = string.Join(", ", Columns.Select(c => "\"" + c + "\""));
        var updateSet = string.Join(", ", UpdateColumns.Select(c => $"\"{c}\" = EXCLUDED.\"{c}\""));

        var sb = new StringBuilder();
        sb.Append("INSERT INTO courier_consignments (").Append(columnList).Append(") VALUES ");
        // There is one parameter per cell, so rows times 31. A full chunk of 500 rows needs 15,500
        // parameters, which stays under PostgreSQL's limit of 65,535 bind parameters per
        // statement.
        var parameters = new List<NpgsqlParameter>(rows.Count * Columns.Length);
        for (var r = 0; r < rows.Count; r++)
        {
            if (r > 0) sb.Append(", ");
            sb.Append('(');
            for (var c = 0; c < Columns.Length; c++)
            {
                if (c > 0) sb.Append(", ");
                // Parameter names run across the whole statement (p0, p1, …, p15499), so every row
                // and column gets its own name.
                var name = "p" + parameters.Count;
                sb.Append('@').Append(name);
                parameters.Add(ToParameter(name, Columns[c], rows[r][c]));
            }
            sb.Append(')');
        }
        sb.Append(" ON CONFLICT (\"BusinessId\", \"Courier\", \"ConsignmentKey\") DO UPDATE SET ")
          .Append(updateSet)
          .Append(" WHERE EXCLUDED.\"OutcomeRank\" >= courier_consignments.\"OutcomeRank\"");

        var connection = _db.Database.GetDbConnection();
        // The command runs on the connection EF Core already holds. It is opened only when EF Core
        // has not opened it yet.
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync(ct);
        await using var command = (NpgsqlCommand)connection.CreateCommand();
        command.CommandText = sb.ToString();
        command.Parameters.AddRange(parameters.ToArray());
        // This returns the number of affected rows. Conflicting rows that the rank guard skips are
        // not counted, so the written count can be lower than the number of rows built for the
        // chunk.
        return await command.ExecuteNonQueryAsync(ct);
    }

    private static NpgsqlParameter ToParameter(string name, string column, object? value) =>
        new(name, column switch
        {
            "Id" or "BusinessId" or "ImportBatchId" => NpgsqlDbType.Uuid,
            "Courier" or "Outcome" or "OutcomeRank" => NpgsqlDbType.Integer,
            "PhoneValid" => NpgsqlDbType.Boolean,
            "DeliveredAt" or "OrderedAt" or "CreatedAtUtc" or "UpdatedAtUtc" => NpgsqlDbType.TimestampTz,
            "CodAmount" or "CodCharge" or "DeliveryCharge" => NpgsqlDbType.Numeric,
            "CreatedByUserId" or "UpdatedByUserId" => NpgsqlDbType.Uuid,
            _ => NpgsqlDbType.Varchar
        })
        { Value = value ?? DBNull.Value };

    private static CourierImportBatchDto Map(CourierImportBatch b) => new(
        b.Id, b.Courier, b.FileName, b.TotalRows, b.Accepted, b.Written, b.Skipped, b.DuplicatesInFile,
        b.Status, b.Error, b.CreatedAtUtc, b.FinishedAtUtc);

    private static string? Truncate(string? s, int max) =>
        s is null ? null : s.Length <= max ? s : s[..max];

    /// <summary>
    /// The stored form of a consignment number: trimmed, upper-cased, ≤64 chars. Case-insensitive match is
    /// deliberate — listings may switch case between exports, and keying on the raw case would otherwise
    /// create duplicate rows. The display column keeps the courier's own spelling.
    /// </summary>
    internal static string? CanonicalKey(string? consignmentNo)
    {
        if (string.IsNullOrWhiteSpace(consignmentNo))
            return null;
        var key = consignmentNo.Trim().ToUpperInvariant();
        // The 64-character cut matches the key column's length.
        return key.Length <= 64 ? key : key[..64];
    }

    /// <summary>
    /// Courier name columns arrive with irregular spacing. Collapse the whitespace runs and trim the edges.
    /// Deliberately keeps the courier's own words: no title-casing and no joining of split words.
    /// </summary>
    private static string? CleanName(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        return Truncate(Regex.Replace(s.Trim(), @"\s+", " "), 120);
    }

    private static string DigitsOnly(string s)
    {
        // The buffer is sized to the input, because the digits can never outnumber the characters.
        var buf = new char[s.Length];
        var i = 0;
        foreach (var c in s)
            if (char.IsDigit(c)) buf[i++] = c;
        return new string(buf, 0, i);
    }

    /// <summary>
    /// Normalises a BD recipient number to the 0-prefixed, 11-digit mobile form. Returns the digits with
    /// <c>Valid=false</c> when they cannot be normalised but are at least 9 long, and null when no usable
    /// number can be derived.
    /// </summary>
    internal static (string Number, bool Valid)? ResolvePhone(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var d = DigitsOnly(raw);
        // "880" is tested before "88". For example, +880 1712-345678 gives the digits
        // 8801712345678, then 1712345678 after the prefix is removed, then 01712345678.
        if (d.StartsWith("880", StringComparison.Ordinal)) d = d[3..];
        else if (d.StartsWith("88", StringComparison.Ordinal)) d = d[2..];
        // Ten digits starting with 1 means the leading 0 was dropped, so it is put back.
        if (d.Length == 10 && d[0] == '1') d = "0" + d;

        if (BdMobileRegex.IsMatch(d))
            return (d, true);
        // This branch is reached only when the regex has already failed, so such numbers are kept
        // with Valid=false. Fewer than 9 digits rejects the whole row.
        if (d.Length >= 9)
            return (d, BdMobileRegex.IsMatch(d));
        return null;
    }

    /// <summary>
    /// Maps one raw status string to an <see cref="CourierOutcome"/>. The two tracked statuses (delivery status,
    /// approval status) are compared by <see cref="OutcomeRank"/> — see <see cref="ResolveOutcome"/>.
    /// Vocabulary covers both couriers' spellings; an unrecognised string is <see cref="CourierOutcome.Unknown"/>,
    /// never a guess.
    /// </summary>
    internal static CourierOutcome ClassifyStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
            return CourierOutcome.Unknown;

        // Turning underscores and hyphens into spaces lets spellings like "on-the-way" match "on
        // the way". The first match wins, so the order of the checks below decides the outcome.
        var s = status.ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
        // Any status mentioning "partial" counts as Delivered, and it is checked before "return",
        // so "partially returned" is Delivered too.
        if (s.Contains("partial", StringComparison.Ordinal)) return CourierOutcome.Delivered;
        if (s.Contains("deliver", StringComparison.Ordinal) && !s.Contains("out for", StringComparison.Ordinal)) return CourierOutcome.Delivered;
        if (s.Contains("return", StringComparison.Ordinal)) return CourierOutcome.Returned;
        if (s.Contains("cancel", StringComparison.Ordinal)) return CourierOutcome.Cancelled;
        if (s.Contains("refund", StringComparison.Ordinal)) return CourierOutcome.Refunded;
        if (s.Contains("transit", StringComparison.Ordinal) || s.Contains("on the way", StringComparison.Ordinal)
            || s.Contains("picked", StringComparison.Ordinal) || s.Contains("shipped", StringComparison.Ordinal)
            || s.Contains("out for", StringComparison.Ordinal)) return CourierOutcome.Shipped;
        // The literal text "unknown" is classified as Pending, not Unknown.
        if (s.Contains("pending", StringComparison.Ordinal) || s.Contains("hold", StringComparison.Ordinal)
            || s.Contains("review", StringComparison.Ordinal) || s.Contains("unknown", StringComparison.Ordinal))
            return CourierOutcome.Pending;
        return CourierOutcome.Unknown;
    }

    /// <summary>
    /// A parcel has two tracked statuses and must have exactly one counted outcome: the approval status wins only
    /// when its <see cref="OutcomeRank"/> is higher. A final verdict in the delivery status column
    /// (Delivered/Returned/Cancelled) therefore beats a hold in the approval column, and unclassified approval
    /// text falls through to the delivery-column classification.
    /// </summary>
    private static CourierOutcome ResolveOutcome(string? deliveryStatus, string? approvalStatus)
    {
        var byDelivery = ClassifyStatus(deliveryStatus);
        var byApproval = ClassifyStatus(approvalStatus);
        // On equal ranks the delivery-column outcome is kept.
        return OutcomeRank(byApproval) > OutcomeRank(byDelivery) ? byApproval : byDelivery;
    }

    /// <summary>
    /// The rank is stored with every row and drives the upsert guard. Changing these numbers
    /// changes which reimports may overwrite a stored row.
    /// </summary>
    internal static int OutcomeRank(CourierOutcome outcome) => outcome switch
    {
        CourierOutcome.Unknown => 0,
        CourierOutcome.Pending => 1,
        CourierOutcome.Processing => 2,
        CourierOutcome.Shipped => 3,
        _ => 4 // Delivered / Returned / Cancelled / Refunded are final outcomes.
    };
}
