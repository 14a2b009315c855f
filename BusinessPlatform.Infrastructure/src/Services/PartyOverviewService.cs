/*
 * Builds a party's overview: totals over a date range, a twelve-month activity breakdown ending at
 * the month of `to`, and the top products bought from and sold to that party. GetAsync loads the
 * party and applies van route scope. It then fetches one statement wide enough for both the totals
 * and the months, and slices it twice. The product lists come from invoice and purchase lines,
 * netted against their returns, and are passed through ShapeAsync to attach names, variant names
 * and unit symbols. Cost and margin are filled in only on the sales side, and only when the caller
 * may see cost.
 */
using System.Linq;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class PartyOverviewService : IPartyOverviewService
{
    /// <summary>
    /// Cap on rows in each product list, applied after returns are merged and sorted.
    /// </summary>
    private const int TopProducts = 20;

    private readonly AppDbContext _db;
    private readonly IReportService _reports;
    private readonly IBranchAccess _branch;

    public PartyOverviewService(AppDbContext db, IReportService reports, IBranchAccess branch)
    {
        _db = db;
        _reports = reports;
        _branch = branch;
    }

    /// <summary>
    /// Returns null when the party does not exist or falls outside the van seller's route. A null
    /// `from` means no lower bound, so lo becomes 1900-01-01.
    /// </summary>
    public async Task<PartyOverview?> GetAsync(
        Guid partyId,
        DateOnly? from,
        DateOnly to,
        bool canSeeCost,
        CancellationToken ct)
    {
        var party = await _db.Parties.AsNoTracking()
            .Where(p => p.Id == partyId)
            .Select(p => new { p.Id, p.Name, p.Kind, p.Balance })
            .FirstOrDefaultAsync(ct);
        if (party == null)
            return null;

        // A van seller only sees own-route customers.
        var van = (await _branch.GetAsync(ct)).Van;
        if (van != null && !await VanScope.CanSeePartyAsync(_db, van, partyId, ct))
            return null;

        var lo = from ?? new DateOnly(1900, 1, 1);
        // First day of the month eleven months before `to`'s month, so the window holds twelve
        // whole months; for a `to` in March it starts on April 1 of the previous year.
        var monthsFrom = new DateOnly(to.Year, to.Month, 1).AddMonths(-11);
        // Starts at the earlier of lo and monthsFrom so that one statement call feeds both the
        // range totals and the monthly breakdown.
        var st = await _reports.PartyStatementAsync(partyId, lo < monthsFrom ? lo : monthsFrom, to, ct);

        // Drops rows before lo, which were fetched only for the monthly breakdown.
        var inRange = st.Rows.Where(r => r.Date >= lo).ToList();
        var kinds = ReportService.StatementTotals(inRange);
        // A document type with no rows in range yields 0 rather than null.
        decimal Deb(string t) => kinds.FirstOrDefault(k => k.DocType == t)?.Debit ?? 0m;
        decimal Cred(string t) => kinds.FirstOrDefault(k => k.DocType == t)?.Credit ?? 0m;

        var sales = Deb("Sales Invoice");
        var purchases = Cred("Purchase");
        // The average divides sales plus purchases by the count of invoice and purchase rows,
        // rounded to 2 places away from zero, e.g. 100.005 becomes 100.01. A zero count gives 0
        // instead of dividing by zero.
        var invoiceCount = inRange.Count(r => r.DocType is "Sales Invoice" or "Purchase");
        // Waivers add credit and debit together. Balance is the party's stored balance, not one
        // recomputed from the range.
        var totals = new PartyOverviewTotals(
            sales, Cred("Sales Return"), sales - Cred("Sales Return"),
            purchases, Deb("Purchase Return"), purchases - Deb("Purchase Return"),
            Cred("Receipt"), Deb("Payment"), Cred("Waiver") + Deb("Waiver"),
            party.Balance,
            invoiceCount,
            invoiceCount == 0 ? 0m : Math.Round((sales + purchases) / invoiceCount, 2, MidpointRounding.AwayFromZero),
            inRange.Count == 0 ? null : inRange.Min(r => r.Date),
            inRange.Count == 0 ? null : inRange.Max(r => r.Date));

        var monthStarts = Enumerable.Range(0, 12).Select(i => monthsFrom.AddMonths(i));
        var months = monthStarts
            .Select(m =>
            {
                // Reads st.Rows rather than inRange, so months before lo still show activity. A
                // month with no rows yields zeros.
                var rows = st.Rows.Where(r => r.Date.Year == m.Year && r.Date.Month == m.Month);
                var k = ReportService.StatementTotals(rows);
                decimal Deb(string t) => k.FirstOrDefault(x => x.DocType == t)?.Debit ?? 0m;
                decimal Cred(string t) => k.FirstOrDefault(x => x.DocType == t)?.Credit ?? 0m;
                return new PartyMonthRow($"{m.Year:0000}-{m.Month:00}",
                    Deb("Sales Invoice"), Cred("Purchase"), Cred("Receipt"), Deb("Payment"));
            })
            .ToList();

        // Product lists cover lo..to, not the twelve-month window.
        var bought = await BoughtFromUsAsync(partyId, lo, to, canSeeCost, ct);
        var sold = await SoldToUsAsync(partyId, lo, to, ct);

        return new PartyOverview(partyId, party.Name, (int)party.Kind, lo, to, totals, bought, sold, months);
    }

    // ---- top products ---------------------------------------------------------------

    private sealed record Agg(Guid ProductId, Guid? VariantId, decimal Qty, decimal Amount, decimal Cost, DateOnly? Last);

    /// <summary>
    /// Groups non-cancelled sales invoice lines in range by product and variant, summing base
    /// quantity, line total and cost of goods, with Last as the latest invoice date. With no
    /// invoices it returns empty before querying returns.
    /// </summary>
    private async Task<IReadOnlyList<PartyProductRow>> BoughtFromUsAsync(
        Guid partyId, DateOnly lo, DateOnly hi, bool cost, CancellationToken ct)
    {
        var agg = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoice.PartyId == partyId && l.SalesInvoice.Status != DocumentStatus.Cancelled
                        && l.SalesInvoice.Date >= lo && l.SalesInvoice.Date <= hi)
            .GroupBy(l => new { l.ProductId, l.VariantId })
            .Select(g => new Agg(g.Key.ProductId, g.Key.VariantId, g.Sum(x => x.QtyBase), g.Sum(x => x.LineTotal),
                g.Sum(x => x.CogsAmount), g.Max(x => (DateOnly?)x.SalesInvoice.Date)))
            .ToListAsync(ct);

        if (agg.Count == 0)
            return [];

        // Returns net off the sales side: a customer return is goods back to us.
        var returned = await _db.SalesReturnLines.AsNoTracking()
            .Where(l => l.SalesReturn.PartyId == partyId && l.SalesReturn.Status != DocumentStatus.Cancelled
                        && l.SalesReturn.Date >= lo && l.SalesReturn.Date <= hi)
            .GroupBy(l => new { l.ProductId, l.VariantId })
            .Select(g => new Agg(g.Key.ProductId, g.Key.VariantId, -g.Sum(x => x.QtyBase), -g.Sum(x => x.LineTotal),
                -g.Sum(x => x.CogsAmount), null))
            .ToListAsync(ct);

        // Return aggregates carry negated sums and a null Last, so the merge in ShapeAsync
        // subtracts them from the sales.
        return await ShapeAsync(agg.Concat(returned), cost, ct);
    }

    /// <summary>
    /// Mirrors BoughtFromUsAsync over purchases and purchase returns. Cost is always 0 here and is
    /// never shown.
    /// </summary>
    private async Task<IReadOnlyList<PartyProductRow>> SoldToUsAsync(
        Guid partyId, DateOnly lo, DateOnly hi, CancellationToken ct)
    {
        var agg = await _db.PurchaseLines.AsNoTracking()
            .Where(l => l.Purchase.PartyId == partyId && l.Purchase.Status != DocumentStatus.Cancelled
                        && l.Purchase.Date >= lo && l.Purchase.Date <= hi)
            .GroupBy(l => new { l.ProductId, l.VariantId })
            .Select(g => new Agg(g.Key.ProductId, g.Key.VariantId, g.Sum(x => x.QtyBase), g.Sum(x => x.LineTotal),
                0m, g.Max(x => (DateOnly?)x.Purchase.Date)))
            .ToListAsync(ct);

        if (agg.Count == 0)
            return [];

        // Returns net off the purchase side: a supplier return is goods back to the supplier.
        var returned = await _db.PurchaseReturnLines.AsNoTracking()
            .Where(l => l.PurchaseReturn.PartyId == partyId && l.PurchaseReturn.Status != DocumentStatus.Cancelled
                        && l.PurchaseReturn.Date >= lo && l.PurchaseReturn.Date <= hi)
            .GroupBy(l => new { l.ProductId, l.VariantId })
            .Select(g => new Agg(g.Key.ProductId, g.Key.VariantId, -g.Sum(x => x.QtyBase), -g.Sum(x => x.LineTotal),
                0m, null))
            .ToListAsync(ct);

        return await ShapeAsync(agg.Concat(returned), false, ct);
    }

    private async Task<IReadOnlyList<PartyProductRow>> ShapeAsync(
        IEnumerable<Agg> parts, bool cost, CancellationToken ct)
    {
        // Re-groups sales and return slices per product and variant, e.g. 10 units sold for 500
        // and 2 returned for 100 give Qty 8 and Amount 400. Max ignores null, so a key with only
        // returns keeps a null Last and is filtered out. Ties on Amount are ordered by ProductId
        // so results are stable.
        var top = parts
            .GroupBy(x => new { x.ProductId, x.VariantId })
            .Select(g => new Agg(g.Key.ProductId, g.Key.VariantId, g.Sum(x => x.Qty), g.Sum(x => x.Amount),
                g.Sum(x => x.Cost), g.Max(x => x.Last)))
            .Where(x => x.Last != null)               // returns-only slices are noise
            .OrderByDescending(x => x.Amount)
            .ThenBy(x => x.ProductId)
            .Take(TopProducts)
            .ToList();

        var pids = top.Select(x => x.ProductId).Distinct().ToList();
        // Bypasses the context's global query filters so that products excluded by them still
        // resolve to names.
        var products = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => pids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.BaseUnitId })
            .ToDictionaryAsync(p => p.Id, ct);

        var vids = top.Where(x => x.VariantId != null).Select(x => x.VariantId!.Value).Distinct().ToList();
        // Skips the query when no row has a variant; `new()` is an empty dictionary.
        var variants = vids.Count == 0 ? new()
            : await _db.ProductVariants.IgnoreQueryFilters().AsNoTracking()
                .Where(v => vids.Contains(v.Id))
                .Select(v => new { v.Id, v.VariantName })
                .ToDictionaryAsync(v => v.Id, v => v.VariantName, ct);

        // Unit ids come only from products that were found, so missing products add none.
        var uids = top.Select(x => products.GetValueOrDefault(x.ProductId)?.BaseUnitId).OfType<Guid>().Distinct().ToList();
        var units = await _db.Units.IgnoreQueryFilters().AsNoTracking()
            .Where(u => uids.Contains(u.Id))
            .Select(u => new { u.Id, u.Symbol })
            .ToDictionaryAsync(u => u.Id, u => u.Symbol, ct);

        // A product not found is shown as "-" with an empty unit symbol. Margin is Amount minus
        // Cost, and both are null when cost is hidden.
        return top.Select(x => new PartyProductRow(
            x.ProductId, x.VariantId,
            products.TryGetValue(x.ProductId, out var p) ? p.Name : "-",
            x.VariantId == null ? null : variants.GetValueOrDefault(x.VariantId.Value),
            p == null ? "" : units.GetValueOrDefault(p.BaseUnitId) ?? "",
            x.Qty, x.Amount, x.Last!.Value,
            cost ? x.Cost : null,
            cost ? x.Amount - x.Cost : null)).ToList();
    }
}
