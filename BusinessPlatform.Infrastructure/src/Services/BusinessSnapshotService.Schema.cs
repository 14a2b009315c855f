/*
 * Collects the schema facts and small SQL helpers behind business snapshots. It reads the EF Core
 * model for tenant tables and foreign keys, orders tables by those keys, and reads the PostgreSQL
 * catalogs for column lists and defaults. It also builds SQL predicate text that callers splice
 * into larger statements, and opens and checks a snapshot stream. The static database helpers take
 * an open connection and transaction, so their queries run in the caller's unit of work.
 * ForeignKeys yields records of the shape that DependencyOrder sorts.
 */
namespace BusinessPlatform.Infrastructure.Services;

using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql;
using NpgsqlTypes;

public sealed partial class BusinessSnapshotService
{
    // Tables are ordered so that each comes after the tables it references; a circular reference is broken by deferring the columns of a nullable foreign key.
    private static (List<string> Order, HashSet<(string Table, string Column)> Deferred) DependencyOrder(HashSet<string> names, List<ForeignKey> edges)
    {
        // Holds (table, column) pairs whose foreign key is ignored for ordering from then on; the
        // set is returned with the order.
        var deferred = new HashSet<(string, string)>();
        var remaining = new HashSet<string>(names, StringComparer.Ordinal);
        var result = new List<string>();
        while (remaining.Count > 0)
        {
            // An edge counts only while both of its tables are still unplaced and at least one of
            // its columns is not deferred; a self-reference stays live until it is deferred.
            var live = edges.Where(e => remaining.Contains(e.From) && remaining.Contains(e.To)
                                        && !e.Columns.All(c => deferred.Contains((e.From, c)))).ToList();

            // Tables with no live outgoing edge are placed together in ordinal name order, so the
            // result is deterministic. Example: A references B and B references nothing; the first
            // round places B, and the second places A.
            var ready = remaining.Where(t => !live.Any(e => e.From == t)).OrderBy(t => t, StringComparer.Ordinal).ToList();
            if (ready.Count > 0)
            {
                foreach (var t in ready) { result.Add(t); remaining.Remove(t); }
                continue;
            }
            // Every remaining table depends on another remaining table: a reference cycle. Break it at a nullable foreign key.
            var nullable = live.FirstOrDefault(e => e.Nullable);
            if (nullable is null)
                throw new BusinessSnapshotException("The snapshot's tables cannot be ordered (required circular references).");
            foreach (var c in nullable.Columns) deferred.Add((nullable.From, c));
        }
        return (result, deferred);
    }

    /// <summary>Tables that a merge leaves alone.</summary>
    public static readonly IReadOnlySet<string> NotMerged = new HashSet<string>(StringComparer.Ordinal)
    {
        "business_members", "user_notifications", "user_preferences", "notification_logs", "desktop_change_log",
        "desktop_managed_businesses", "desktop_sync_receipts", "impersonation_sessions", "idempotency_records",
        "outbox_messages", "outreach_messages"
    };

    /// <summary>
    /// Names come in TenantTables order, with the business table first.
    /// </summary>
    public IEnumerable<string> TenantTableNames() => TenantTables().Select(t => t.Name);

    private List<TenantTable> TenantTables()
    {
        // The business table is always first and is flagged IsBusiness, whether or not Business
        // implements ITenantEntity.
        var result = new List<TenantTable> { new(_db.Model.FindEntityType(typeof(Business))!.GetTableName()!, true) };
        foreach (var entityType in _db.Model.GetEntityTypes())
        {
            // Keeps only unowned tenant entity types mapped to a table in the public (or default)
            // schema, excluding views.
            if (!typeof(ITenantEntity).IsAssignableFrom(entityType.ClrType)) continue;
            if (entityType.IsOwned()) continue;
            var table = entityType.GetTableName();                   // null for a view
            if (table is null) continue;
            var schema = entityType.GetSchema();
            if (schema is not null && schema != "public") continue;
            if (entityType.GetViewName() is not null) continue;      // a view is read-only
            // Several entity types can share one table, so each name is added once; this also
            // keeps the business table from appearing twice.
            if (result.All(t => t.Name != table)) result.Add(new TenantTable(table, false));
        }
        return result;
    }

    /// <summary>Foreign keys between mapped tables, with their columns and the columns of the key they reference.</summary>
    private IEnumerable<ForeignKey> ForeignKeys()
    {
        foreach (var entityType in _db.Model.GetEntityTypes())
        {
            foreach (var fk in entityType.GetForeignKeys())
            {
                var from = entityType.GetTableName();
                var to = fk.PrincipalEntityType.GetTableName();
                // A key to or from an entity with no table, such as a view, is skipped.
                if (from is null || to is null) continue;
                // Column names are resolved against the specific table, since a property's column
                // name can differ per store object.
                var child = StoreObjectIdentifier.Table(from, entityType.GetSchema());
                var columns = fk.Properties.Select(p => p.GetColumnName(child)!).ToArray();
                var parent = StoreObjectIdentifier.Table(to, fk.PrincipalEntityType.GetSchema());
                var referenced = fk.PrincipalKey.Properties.Select(p => p.GetColumnName(parent)!).ToArray();
                // The key counts as nullable only when every one of its properties is nullable;
                // DependencyOrder breaks cycles only at such keys.
                yield return new ForeignKey(from, to, columns,
                    fk.Properties.All(p => p.IsNullable),
                    referenced);
            }
        }
    }

    /// <summary>
    /// Quotes an identifier and doubles any embedded quote, so a"b becomes "a""b".
    /// </summary>
    private static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// True unless expr is a path of the form folder/x… with at least one character after the
    /// slash, no . or .. segment, no double slash, no backslash and at most 512 characters. A NULL
    /// expr yields NULL rather than true.
    /// </summary>
    private static string NotUnderFolder(string expr, string folder) => $"NOT ({expr} LIKE '{folder}/_%' AND {expr} !~ '(^|/)\\.\\.?(/|$)' AND strpos({expr}, '//') = 0\r\n     AND strpos({expr}, E'\\\\') = 0 AND length({expr}) <= 512)";

    private static string UrlNotUnderFolder(string expr, string folder) => $"({expr} IS NOT NULL AND (strpos({expr}, '/{folder}/') = 0 OR {expr} ~ '/\\.{{1,2}}(/|$)' OR strpos({expr}, E'\\\\') > 0))";

    private string QuotedTable<TEntity>() => Q(TableOf<TEntity>());

    private string TableLiteral<TEntity>() => Lit(TableOf<TEntity>());

    /// <summary>
    /// The table argument is spliced in as it stands, and the alias must expose an "Id" column. The
    /// merge_inserted table must exist when the fragment runs.
    /// </summary>
    internal static string InsertedByMerge(string table, string alias) => $"EXISTS (SELECT 1 FROM merge_inserted i WHERE i.tbl = {table} AND i.id = {alias}.\"Id\")";

    /// <summary>
    /// Matches rows recorded in merge_conflicts with kind cancel_applied for the same table and id.
    /// </summary>
    internal static string CancelApplied(string table, string alias) => $"EXISTS (SELECT 1 FROM merge_conflicts c WHERE c.tbl = {table} AND c.id = {alias}.\"Id\" AND c.kind = 'cancel_applied')";

    internal static string NotInsertedOrCancelled(string table, string alias) => "NOT " + InsertedByMerge(table, alias) + " AND NOT " + CancelApplied(table, alias);

    /// <summary>
    /// Reads six consecutive columns starting at `at`: number, date, reference, total, count and an
    /// optional timestamp. An empty reference becomes null.
    /// </summary>
    private static SnapshotDocBrief ReadDocBrief(NpgsqlDataReader r, int at)
    {
        var number = r.GetString(at);
        var date = r.GetFieldValue<DateOnly>(at + 1);
        var reference = r.GetString(at + 2);
        var total = r.GetDecimal(at + 3);
        var count = r.GetInt32(at + 4);
        DateTimeOffset? when = r.IsDBNull(at + 5) ? null : r.GetFieldValue<DateTimeOffset>(at + 5);
        return new SnapshotDocBrief(number, date, string.IsNullOrEmpty(reference) ? null : reference, total, count, when);
    }

    private static readonly IReadOnlySet<string> AggregateColumns = new HashSet<string>(StringComparer.Ordinal)
    {
        "Balance", "CurrentBalance", "QtyBase", "MovingAvgCost", "PaidAmount", "AllocatedAmount",
        "ReturnedTotal", "ReturnSettled", "ReturnRefunded", "ReturnRewardRestored", "RewardPoints",
        "DeferredCommission", "ForeignPaid"
    };

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Differs from NotMerged: it also lists media_assets and courier_accounts, and omits
    /// business_members and user_preferences.
    /// </summary>
    private static readonly HashSet<string> NotCloned = new(StringComparer.Ordinal)
    {
        "desktop_change_log", "desktop_managed_businesses", "desktop_sync_receipts", "impersonation_sessions",
        "idempotency_records", "outbox_messages", "outreach_messages", "notification_logs",
        "user_notifications", "media_assets", "courier_accounts"
    };

    /// <summary>
    /// Returns the non-generated, non-dropped user columns of a public table in declaration order.
    /// An unknown table gives an empty list.
    /// </summary>
    private static async Task<List<string>> ColumnsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string table, CancellationToken ct)
    {
        // Generated columns are skipped; an empty attgenerated means the column is not generated.
        await using var cmd = new NpgsqlCommand(
            "SELECT a.attname FROM pg_attribute a\r\nJOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace\r\nWHERE n.nspname = 'public' AND c.relname = @t AND a.attnum > 0 AND NOT a.attisdropped\r\n  AND a.attgenerated = ''\r\nORDER BY a.attnum", conn, tx);
        cmd.Parameters.AddWithValue("t", table);
        var list = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    internal static async Task<List<string>> UsedColumnsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string table, string keyColumn, Guid businessId, CancellationToken ct)
    {
        // Each column with its NOT NULL flag and its default expression, if any.
        var meta = new List<(string Name, bool NotNull, string Def)>();
        await using (var cmd = new NpgsqlCommand(
            "SELECT a.attname, a.attnotnull, pg_get_expr(d.adbin, d.adrelid)\r\nFROM pg_attribute a\r\nJOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace\r\nLEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum\r\nWHERE n.nspname = 'public' AND c.relname = @t AND a.attnum > 0 AND NOT a.attisdropped\r\n  AND a.attgenerated = ''\r\nORDER BY a.attnum", conn, tx))
        {
            cmd.Parameters.AddWithValue("t", table);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                meta.Add((r.GetString(0), r.GetBoolean(1), r.IsDBNull(2) ? null! : r.GetString(2)));
        }
        // No such table, so there is nothing to report.
        if (meta.Count == 0) return [];
        // A column other than the keys counts as unused when every one of the business's rows still holds its stable default, or NULL where it has none and is nullable.
        var candidates = meta.Where(m => m.Name is not ("Id" or "BusinessId") && m.Name != keyColumn)
            .Select(m => (m.Name, Expr: m.Def is not null && IsStableDefault(m.Def) ? Q(m.Name) + " IS NOT DISTINCT FROM (" + m.Def + ")" : !m.NotNull ? Q(m.Name) + " IS NULL" : null))
            .Where(x => x.Expr is not null).ToList();
        // A single aggregate row holds count(*) and then one bool_and per candidate. The tests
        // never yield NULL, and coalesce keeps each result non-null.
        var cols = string.Join(", ", new[] { "count(*)" }.Concat(candidates.Select(c => "coalesce(bool_and(" + c.Expr + "), true)")));
        await using var q = new NpgsqlCommand($"SELECT {cols} FROM public.{Q(table)} WHERE {Q(keyColumn)} = @b", conn, tx);
        q.Parameters.AddWithValue("b", businessId);
        await using var rd = await q.ExecuteReaderAsync(ct);
        await rd.ReadAsync(ct);
        // A business with no rows in the table gets an empty list.
        if (rd.GetInt64(0) == 0) return [];
        var untouched = new HashSet<string>(StringComparer.Ordinal);
        for (var j = 0; j < candidates.Count; j++)
            if (rd.GetBoolean(j + 1)) untouched.Add(candidates[j].Name);
        // Example: with Id, BusinessId, a nullable Note with no default, and Qty NOT NULL DEFAULT
        // 0, where every row has Note NULL and Qty 0, the result is [Id, BusinessId].
        return meta.Select(m => m.Name).Where(n => !untouched.Contains(n)).ToList();
    }

    private static async Task<(Guid Owner, string Name)?> ReadBusinessAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid businessId, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand("SELECT \"OwnerUserId\", \"Name\" FROM public.businesses WHERE \"Id\" = @id", conn, tx);
        cmd.Parameters.AddWithValue("id", businessId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Null when no business row has that id.
        return await r.ReadAsync(ct) ? (r.GetGuid(0), r.GetString(1)) : null;
    }

    /// <summary>
    /// Opens its own connection and returns the highest MigrationId in the database's text
    /// ordering. EF Core migration ids begin with a timestamp, so this is the latest one. Null when
    /// the history is empty.
    /// </summary>
    public async Task<string?> LocalLastMigrationAsync(CancellationToken ct)
    {
        await using var conn = await _dataSource.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand("SELECT \"MigrationId\" FROM public.\"__EFMigrationsHistory\" ORDER BY \"MigrationId\" DESC LIMIT 1", conn);
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    /// <summary>
    /// Same query as LocalLastMigrationAsync, but run inside the caller's transaction.
    /// </summary>
    private static async Task<string?> LastMigrationAsync(NpgsqlConnection conn, NpgsqlTransaction tx, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand("SELECT \"MigrationId\" FROM public.\"__EFMigrationsHistory\" ORDER BY \"MigrationId\" DESC LIMIT 1", conn, tx);
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    private static async Task ExecAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string sql, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, conn, tx);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task<long> ScalarLongAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string sql, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, conn, tx);
        // A query that returns no row gives 0, since Convert.ToInt64(null) is 0.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>Whether a column default gives the same value every time, as opposed to a sequence, a clock or a random value.</summary>
    internal static bool IsStableDefault(string expr)
    {
        // Matching is by case-insensitive substring, so any default whose text contains uuid,
        // including a plain cast to uuid, counts as unstable.
        var forbidden = new[] { "nextval", "now()", "clock_timestamp", "gen_random", "uuid", "random()" };
        return !forbidden.Any(f => expr.Contains(f, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Wraps the input in optional gzip decompression and a size cap. Reader is set only by
    /// OpenAsync.
    /// </summary>
    private sealed class SnapshotReader : IAsyncDisposable
    {
        private GZipStream? _gzip;
        private CappedReadStream? _capped;
        public StreamReader Reader { get; private set; } = null!;

        /// <summary>Opens a snapshot, gzipped or plain; a whole-computer backup (a tar archive) is refused with a message that names it.</summary>
        public static async Task<SnapshotReader> OpenAsync(Stream input, CancellationToken ct, long maxUnpacked = 2L * 1024 * 1024 * 1024)
        {
            var gzipped = true;
            // Format detection needs seeking; a non-seekable input is treated as gzipped.
            if (input.CanSeek)
            {
                byte[] magic = new byte[2];
                var read = await input.ReadAtLeastAsync(magic, 2, throwOnEndOfStream: false, ct);
                // Rewinds so that the decompressor or reader sees the signature bytes again.
                input.Position = 0;
                if (read == 0) throw new BusinessSnapshotException("The backup file is empty.");
                // Gzip data starts with the bytes 1F 8B; a one-byte file counts as plain.
                gzipped = read == 2 && magic[0] == 0x1F && magic[1] == 0x8B;
                if (!gzipped && await IsTarArchiveAsync(input, ct))
                    throw new BusinessSnapshotException("This is a whole-computer backup from Cytanex Desktop (.cytanex-backup), not a business backup. Restore it in Cytanex Desktop → Backups → Restore from a file. Here, choose a .bsnap file downloaded from Settings → Backup.");
            }
            // leaveOpen keeps the caller's stream open when the GZipStream is disposed.
            var r = new SnapshotReader { _gzip = gzipped ? new GZipStream(input, CompressionMode.Decompress, leaveOpen: true) : null };
            // The decompressed size is capped at maxUnpacked.
            r._capped = r._gzip is null ? null : new CappedReadStream(r._gzip, maxUnpacked);
            // UTF-8 without byte-order-mark detection and with a 64 KiB buffer; plain input is
            // read directly, with no cap.
            r.Reader = new StreamReader(r._capped ?? input, new UTF8Encoding(false), false, 64 * 1024);
            return r;
        }

        public async Task<BusinessSnapshotHeader> ReadHeaderAsync(Guid expectedBusinessId, CancellationToken ct)
        {
            // The header is the first line, a single JSON object.
            string line = await Reader.ReadLineAsync(ct) ?? throw new BusinessSnapshotException("The snapshot is empty.");
            BusinessSnapshotHeader? header;
            try { header = JsonSerializer.Deserialize<BusinessSnapshotHeader>(line, Json); }
            catch (JsonException) { throw new BusinessSnapshotException("This file is not a Cytanex business backup. Choose the .bsnap file downloaded from Settings → Backup."); }
            if (header is null || header.Format != FormatName)
                throw new BusinessSnapshotException("This file is not a Cytanex business backup. Choose the .bsnap file downloaded from Settings → Backup.");
            // Only version 1 is accepted; any other version, lower ones included, is reported as
            // too new.
            if (header.Version != 1)
                throw new BusinessSnapshotTooNewException(["snapshot format " + header.Version]);
            // A snapshot of one business cannot be restored into another.
            if (header.BusinessId != expectedBusinessId)
                throw new BusinessSnapshotException("This backup belongs to another business (\"" + header.BusinessName + "\"). Switch to that business and restore it there.");
            return header;
        }

        public async ValueTask DisposeAsync()
        {
            // Disposed from the outermost wrapper inward: reader, then cap, then decompressor.
            Reader?.Dispose();
            if (_capped is not null) await _capped.DisposeAsync();
            if (_gzip is not null) await _gzip.DisposeAsync();
        }
    }

    private sealed partial record TenantTable(string Name, bool IsBusiness);
}
