/*
 * Builds reports by calling PostgreSQL functions and mapping each result row by column position
 * into a row record. Each method opens a scoped Npgsql connection from the injected factory, binds
 * the filter values as typed parameters and wraps the rows together with the filter values into a
 * report object. The inward and voucher registers then resolve the names of the filtered business
 * unit and site on the same connection through LookupNameAsync. Day-end sales works differently:
 * it aggregates invoices through the factory's EF Core context, then runs a raw SQL query on the
 * opened connection for the top-selling items.
 */
using BusinessPlatform.Application.Abstractions.Identity;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Reporting service. Priority: Cost Centre Report + Inward Register.
/// Filters expanded to support Department / Area / Group / Team dimensions
/// in addition to Business Unit + Site. Each report sends only the filters its SP
/// actually uses; the rest are echoed back unchanged.
/// </summary>
public sealed partial class ReportService(IDbConnectionFactory dbFactory) : IReportService
{
    /// <summary>
    /// Passes term and year as varchar and the business unit and site as uuid, sending SQL NULL for
    /// any filter value that is missing, and returns the rows with the same filter values attached.
    /// </summary>
    public async Task<CostCentreReport> CostCentreReportAsync(CostCentreReportFilter filter, CancellationToken ct)
    {
        await using var conn = (NpgsqlConnection)await dbFactory.OpenScopedConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM fn_cost_centre_report(@v_term, @v_year, @v_bu, @v_site);";
        // The object cast gives both sides of ?? a common type, so a null string becomes
        // DBNull.Value and reaches the function as NULL.
        cmd.Parameters.Add(new NpgsqlParameter("v_term", NpgsqlTypes.NpgsqlDbType.Varchar) { Value = filter.PayrollTermKey ?? (object)DBNull.Value });
        cmd.Parameters.Add(new NpgsqlParameter("v_year", NpgsqlTypes.NpgsqlDbType.Varchar) { Value = filter.PayrollYear ?? (object)DBNull.Value });
        // Casting the nullable Guid to object? boxes it, so an unset id becomes null and then
        // DBNull.Value instead of an empty Guid.
        cmd.Parameters.Add(new NpgsqlParameter("v_bu",   NpgsqlTypes.NpgsqlDbType.Uuid)    { Value = (object?)filter.BusinessUnitId ?? DBNull.Value });
        cmd.Parameters.Add(new NpgsqlParameter("v_site", NpgsqlTypes.NpgsqlDbType.Uuid)    { Value = (object?)filter.SiteId ?? DBNull.Value });

        var rows = new List<CostCentreReportRow>();
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                // Columns are read by position, so their order must match the function's result.
                // Positions 3–6 are optional id/name pairs mapped to null; the others are read
                // directly, and GetGuid/GetString/GetInt32/GetDecimal throw if the function
                // returns NULL there.
                rows.Add(new CostCentreReportRow(
                    r.GetGuid(0), r.GetString(1), r.GetString(2),
                    r.IsDBNull(3) ? null : r.GetGuid(3),
                    r.IsDBNull(4) ? null : r.GetString(4),
                    r.IsDBNull(5) ? null : r.GetGuid(5),
                    r.IsDBNull(6) ? null : r.GetString(6),
                    r.GetInt32(7),
                    r.GetDecimal(8), r.GetDecimal(9), r.GetDecimal(10))); // Demand/Issued/Used
            }
        }
        return new CostCentreReport(filter.PayrollTermKey, filter.PayrollYear, filter.BusinessUnitId, filter.SiteId, rows);
    }

    /// <summary>
    /// Multi-dimension version: every dimension is sent as a uuid array, and an empty array stands
    /// for no constraint on that dimension.
    /// </summary>
    public async Task<CostCentreReport2> CostCentreReportPivotAsync(CostCentreReport2Filter f, CancellationToken ct)
    {
        // The SP honours every dimension filter natively. Caller passes the lists it
        // wants (empty / null = no constraint).
        await using var conn = (NpgsqlConnection)await dbFactory.OpenScopedConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        // The explicit ::uuid[] casts fix each argument's type in the SQL text, matching the
        // Array|Uuid parameter types bound below.
        cmd.CommandText = @"SELECT * FROM fn_cost_centre_report_v2(
            @v_term, @v_year,
            @v_business_units::uuid[], @v_sites::uuid[],
            @v_departments::uuid[],    @v_areas::uuid[], @v_groups::uuid[], @v_teams::uuid[]);";
        cmd.Parameters.Add(new NpgsqlParameter("v_term", NpgsqlTypes.NpgsqlDbType.Varchar) { Value = f.PayrollTermKey ?? (object)DBNull.Value });
        cmd.Parameters.Add(new NpgsqlParameter("v_year", NpgsqlTypes.NpgsqlDbType.Varchar) { Value = f.PayrollYear    ?? (object)DBNull.Value });
        // A null list becomes an empty Guid[] rather than NULL. For example, BusinessUnitIds =
        // null sends '{}', and ToArray turns any IReadOnlyList into the array type Npgsql binds.
        cmd.Parameters.Add(new NpgsqlParameter("v_business_units", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid) { Value = (f.BusinessUnitIds ?? (IReadOnlyList<Guid>)Array.Empty<Guid>()).ToArray() });
        cmd.Parameters.Add(new NpgsqlParameter("v_sites",          NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid) { Value = (f.SiteIds          ?? (IReadOnlyList<Guid>)Array.Empty<Guid>()).ToArray() });
        cmd.Parameters.Add(new NpgsqlParameter("v_departments",    NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid) { Value = (f.DepartmentIds    ?? (IReadOnlyList<Guid>)Array.Empty<Guid>()).ToArray() });
        cmd.Parameters.Add(new NpgsqlParameter("v_areas",          NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid) { Value = (f.AreaIds          ?? (IReadOnlyList<Guid>)Array.Empty<Guid>()).ToArray() });
        cmd.Parameters.Add(new NpgsqlParameter("v_groups",         NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid) { Value = (f.GroupIds         ?? (IReadOnlyList<Guid>)Array.Empty<Guid>()).ToArray() });
        cmd.Parameters.Add(new NpgsqlParameter("v_teams",          NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid) { Value = (f.TeamIds          ?? (IReadOnlyList<Guid>)Array.Empty<Guid>()).ToArray() });

        var rows = new List<CostCentreReport2Row>();
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                // Positions 3–14 are six optional id/name pairs, each mapped to null when the
                // database returns NULL. Position 15 is an integer count and 16–18 are three
                // required decimals.
                rows.Add(new CostCentreReport2Row(
                    r.GetGuid(0), r.GetString(1), r.GetString(2),
                    r.IsDBNull(3)  ? null : r.GetGuid(3),
                    r.IsDBNull(4)  ? null : r.GetString(4),
                    r.IsDBNull(5)  ? null : r.GetGuid(5),
                    r.IsDBNull(6)  ? null : r.GetString(6),
                    r.IsDBNull(7)  ? null : r.GetGuid(7),
                    r.IsDBNull(8)  ? null : r.GetString(8),
                    r.IsDBNull(9)  ? null : r.GetGuid(9),
                    r.IsDBNull(10) ? null : r.GetString(10),
                    r.IsDBNull(11) ? null : r.GetGuid(11),
                    r.IsDBNull(12) ? null : r.GetString(12),
                    r.IsDBNull(13) ? null : r.GetGuid(13),
                    r.IsDBNull(14) ? null : r.GetString(14),
                    r.GetInt32(15),
                    r.GetDecimal(16), r.GetDecimal(17), r.GetDecimal(18)));
            }
        }

        // Null filter lists are replaced by empty arrays here as well, so callers of the returned
        // report never see a null dimension list.
        return new CostCentreReport2(f.PayrollTermKey, f.PayrollYear,
            f.BusinessUnitIds ?? Array.Empty<Guid>(),
            f.SiteIds         ?? Array.Empty<Guid>(),
            f.DepartmentIds   ?? Array.Empty<Guid>(),
            f.AreaIds         ?? Array.Empty<Guid>(),
            f.GroupIds        ?? Array.Empty<Guid>(),
            f.TeamIds         ?? Array.Empty<Guid>(),
            rows);
    }

    /// <summary>
    /// Lists inward entries for a date range, optionally narrowed to one business unit and one
    /// site, and adds the display names of those two filters.
    /// </summary>
    public async Task<InwardRegister> InwardRegisterAsync(InwardRegisterFilter filter, CancellationToken ct)
    {
        await using var conn = (NpgsqlConnection)await dbFactory.OpenScopedConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM fn_inward_register(@v_from, @v_to, @v_bu, @v_site);";
        // From and To are bound as-is with no DBNull substitution, so the date range is always
        // sent to the function.
        cmd.Parameters.Add(new NpgsqlParameter("v_from", NpgsqlTypes.NpgsqlDbType.Date) { Value = filter.From });
        cmd.Parameters.Add(new NpgsqlParameter("v_to",   NpgsqlTypes.NpgsqlDbType.Date) { Value = filter.To });
        cmd.Parameters.Add(new NpgsqlParameter("v_bu",   NpgsqlTypes.NpgsqlDbType.Uuid) { Value = (object?)filter.BusinessUnitId ?? DBNull.Value });
        cmd.Parameters.Add(new NpgsqlParameter("v_site", NpgsqlTypes.NpgsqlDbType.Uuid) { Value = (object?)filter.SiteId ?? DBNull.Value });

        var rows = new List<InwardRegisterRow>();
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                // Mapping starts at position 1, and positions 0 and 10 are not read. Any change to
                // the function's columns shifts every ordinal used here.
                rows.Add(new InwardRegisterRow(
                    r.GetGuid(1), r.GetString(2), r.GetString(3),
                    r.IsDBNull(4) ? null : r.GetString(4),
                    r.GetGuid(5), r.GetString(6),
                    r.GetGuid(7), r.GetString(8),
                    r.GetDateTime(9).Date,
                    r.GetString(11), r.GetString(12), r.GetString(13),
                    r.GetGuid(14), r.GetString(15), r.GetString(16),
                    r.GetInt32(17), r.GetDecimal(18), r.GetDecimal(19),
                    r.IsDBNull(20) ? null : r.GetString(20)));
            }
        }

        // The name lookups run only after the reader's using block has closed it, because an
        // Npgsql connection allows one open reader at a time. A null id skips the query and leaves
        // the name null.
        var bu = filter.BusinessUnitId.HasValue
            ? await LookupNameAsync(conn, "business_units_master", filter.BusinessUnitId.Value, ct)
            : null;

        var site = filter.SiteId.HasValue
            ? await LookupNameAsync(conn, "sites", filter.SiteId.Value, ct)
            : null;

        // The report carries both the ids and their looked-up names. A name is null when its
        // filter was unset or when no row matched the id.
        return new InwardRegister(filter.From, filter.To, filter.BusinessUnitId, bu, filter.SiteId, site, rows);
    }

    /// <summary>
    /// Same structure as the inward register but calls the voucher register function with its own
    /// column layout.
    /// </summary>
    public async Task<VoucherRegister> VoucherRegisterAsync(VoucherRegisterFilter filter, CancellationToken ct)
    {
        await using var conn = (NpgsqlConnection)await dbFactory.OpenScopedConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM fn_voucher_register(@v_from, @v_to, @v_bu, @v_site);";
        cmd.Parameters.Add(new NpgsqlParameter("v_from", NpgsqlTypes.NpgsqlDbType.Date) { Value = filter.From });
        cmd.Parameters.Add(new NpgsqlParameter("v_to",   NpgsqlTypes.NpgsqlDbType.Date) { Value = filter.To });
        cmd.Parameters.Add(new NpgsqlParameter("v_bu",   NpgsqlTypes.NpgsqlDbType.Uuid) { Value = (object?)filter.BusinessUnitId ?? DBNull.Value });
        cmd.Parameters.Add(new NpgsqlParameter("v_site", NpgsqlTypes.NpgsqlDbType.Uuid) { Value = (object?)filter.SiteId ?? DBNull.Value });

        var rows = new List<VoucherRegisterRow>();
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                // Mapping again starts at position 1. Positions 10 and 17 are the optional
                // columns, and position 5 is truncated to its date.
                rows.Add(new VoucherRegisterRow(
                    r.GetGuid(1), r.GetString(2),
                    r.GetGuid(3), r.GetString(4),
                    r.GetDateTime(5).Date,
                    r.GetString(7), r.GetString(8), r.GetString(9),
                    r.IsDBNull(10) ? null : r.GetString(10),
                    r.GetGuid(11), r.GetString(12), r.GetString(13),
                    r.GetInt32(14), r.GetDecimal(15), r.GetDecimal(16),
                    r.IsDBNull(17) ? null : r.GetString(17)));
            }
        }

        // Lookups again come after the reader is disposed, for the same one-reader-per-connection
        // reason.
        var bu = filter.BusinessUnitId.HasValue ? await LookupNameAsync(conn, "business_units_master", filter.BusinessUnitId.Value, ct) : null;
        var site = filter.SiteId.HasValue ? await LookupNameAsync(conn, "sites", filter.SiteId.Value, ct) : null;
        return new VoucherRegister(filter.From, filter.To, filter.BusinessUnitId, bu, filter.SiteId, site, rows);
    }

    /// <summary>
    /// Takes a single day instead of a range and returns that date with the rows.
    /// </summary>
    public async Task<DayEndPurchases> DayEndPurchasesAsync(DateOnly date, CancellationToken ct)
    {
        await using var conn = (NpgsqlConnection)await dbFactory.OpenScopedConnectionAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM fn_day_end_purchases(@v_date);";
        cmd.Parameters.Add(new NpgsqlParameter("v_date", NpgsqlTypes.NpgsqlDbType.Date) { Value = date });

        var rows = new List<DayEndPurchasesRow>();
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                // Positions 3 and 11 are the optional strings. Positions 8 and 9 are both read as
                // Int32, and 10 is the only decimal.
                rows.Add(new DayEndPurchasesRow(
                    r.GetGuid(0), r.GetString(1), r.GetString(2),
                    r.IsDBNull(3) ? null : r.GetString(3),
                    r.GetGuid(4), r.GetString(5),
                    r.GetGuid(6), r.GetString(7),
                    r.GetInt32(8), r.GetInt32(9),
                    r.GetDecimal(10),
                    r.IsDBNull(11) ? null : r.GetString(11)));
            }
        }
        return new DayEndPurchases(date, rows);
    }

    /// <summary>
    /// Combines three results for an inclusive date range, optionally filtered by the seller's
    /// business unit and site: invoice totals, per-terminal totals and the top items by quantity.
    /// </summary>
    public async Task<DayEndSales> DayEndSalesAsync(DateOnly from, DateOnly to, Seller s, CancellationToken ct)
    {
        // This connection serves only the raw top-items command further down. The invoice
        // aggregates go through the factory's Db context.
        await using var conn = (NpgsqlConnection)await dbFactory.OpenScopedConnectionAsync(ct);

        // The range is inclusive at both ends, so from == to covers a single day.
        var invoices = dbFactory.Db.SalesInvoices.Where(i => i.InvoiceDate >= from && i.InvoiceDate <= to);
        if (s.BusinessUnitId.HasValue) invoices = invoices.Where(i => i.BusinessUnitId == s.BusinessUnitId.Value);
        if (s.SiteId.HasValue)         invoices = invoices.Where(i => i.SiteId == s.SiteId.Value);

        // Grouping on a constant puts every filtered invoice into one group, so all totals come
        // from a single query. With no invoices there is no group, FirstOrDefaultAsync returns
        // null, and the later "?? 0" fallbacks yield zeros.
        var summary = await invoices.GroupBy(_ => 0).Select(g => new
        {
            Bills      = g.Count(),
            Gross      = g.Sum(i => i.GrossTotal),
            Tax        = g.Sum(i => i.GstTotal),
            Discount   = g.Sum(i => i.DiscountTotal),
            Net        = g.Sum(i => i.NetTotal),
            Cash       = g.Sum(i => i.CashAmount),
            Card       = g.Sum(i => i.CardAmount),
            Credit     = g.Sum(i => i.CreditAmount),
            Upi        = g.Sum(i => i.UpiAmount),
            Loyalty    = g.Sum(i => i.LoyaltyAmount)
        }).FirstOrDefaultAsync(ct);

        // Reuses the same filtered query, grouping by terminal and returning count, discount and
        // net total for each terminal.
        var byTerminal = await invoices.GroupBy(i => i.PosTerminal)
            .Select(g => new DayEndSalesByTerminalRow(g.Key, g.Count(), g.Sum(i => i.DiscountTotal), g.Sum(i => i.NetTotal)))
            .ToListAsync(ct);

        // Lists five fixed payment methods with their summed amounts, names each by its enum
        // ToString, and keeps only positive amounts. For example, Cash 500 and Card 0 produce a
        // single Cash row.
        var paymentBreakdown = new (PaymentMethod method, decimal amount)[]
        {
            (PaymentMethod.Cash,    summary?.Cash ?? 0),
            (PaymentMethod.Card,    summary?.Card ?? 0),
            (PaymentMethod.Credit,  summary?.Credit ?? 0),
            (PaymentMethod.Upi,     summary?.Upi ?? 0),
            (PaymentMethod.Loyalty, summary?.Loyalty ?? 0)
        }.Select(p => new DayEndSalesPaymentRow(p.method, p.method.ToString(), p.amount))
         .Where(p => p.Amount > 0)
         .ToList();

        // Top 20 selling items in the period by quantity
        await using var cmd = conn.CreateCommand();
        // COALESCE turns a NULL sum into 0, so the reader below can call GetDecimal on positions 3
        // and 4 without a null check.
        cmd.CommandText = @"
SELECT i.id, i.item_code, i.item_name,
       COALESCE(SUM(l.quantity), 0) AS qty,
       COALESCE(SUM(l.line_total), 0) AS amount
FROM items_master i
LEFT JOIN sales_invoice_lines l ON l.item_id = i.id
LEFT JOIN sales_invoices h ON h.id = l.sales_invoice_id
WHERE h.invoice_date BETWEEN @from AND @to";

        // Each condition appended here needs the matching parameter added below under the same
        // HasValue test, or the command fails with an unbound @bu or @site.
        if (s.BusinessUnitId.HasValue) cmd.CommandText += " AND h.business_unit_id = @bu";
        if (s.SiteId.HasValue)         cmd.CommandText += " AND h.site_id = @site";

        // GROUP BY must follow every WHERE addition. Rows are ordered by quantity descending and
        // capped at 20, and SQL leaves the order of equal quantities unspecified.
        cmd.CommandText += " GROUP BY i.id, i.item_code, i.item_name ORDER BY qty DESC LIMIT 20;";

        cmd.Parameters.Add(new NpgsqlParameter("from", NpgsqlTypes.NpgsqlDbType.Date) { Value = from });
        cmd.Parameters.Add(new NpgsqlParameter("to",   NpgsqlTypes.NpgsqlDbType.Date) { Value = to });
        if (s.BusinessUnitId.HasValue)
            cmd.Parameters.Add(new NpgsqlParameter("bu", NpgsqlTypes.NpgsqlDbType.Uuid) { Value = s.BusinessUnitId.Value });
        if (s.SiteId.HasValue)
            cmd.Parameters.Add(new NpgsqlParameter("site", NpgsqlTypes.NpgsqlDbType.Uuid) { Value = s.SiteId.Value });

        var topItems = new List<DayEndSalesItemRow>();
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                topItems.Add(new DayEndSalesItemRow(r.GetGuid(0), r.GetString(1), r.GetString(2), r.GetDecimal(3), r.GetDecimal(4)));
            }
        }

        // The summary uses only bill count, gross, discount and net from the aggregate, each
        // defaulting to 0 when the range had no invoices.
        return new DayEndSales(from, to, s, new DayEndSalesSummary(
            summary?.Bills ?? 0, summary?.Gross ?? 0, summary?.Discount ?? 0, summary?.Net ?? 0, byTerminal, paymentBreakdown, topItems));
    }

    /// <summary>
    /// Reads the name column for one id from the given table. The table name goes into the SQL text
    /// directly, while the id is bound as a uuid parameter.
    /// </summary>
    private static async Task<string?> LookupNameAsync(NpgsqlConnection conn, string table, Guid id, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT name FROM {table} WHERE id = @id;";
        cmd.Parameters.Add(new NpgsqlParameter("id", NpgsqlTypes.NpgsqlDbType.Uuid) { Value = id });
        // ExecuteScalarAsync returns null when no row matches, so an unknown id gives a null name
        // instead of throwing.
        return (string?)await cmd.ExecuteScalarAsync(ct);
    }
}
