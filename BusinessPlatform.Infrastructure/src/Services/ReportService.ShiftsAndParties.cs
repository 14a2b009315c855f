/*
 * Builds read-only report rows for cash shifts, per-counter shift summaries, installment sales and
 * party activity, as methods of the partial ReportService that query AppDbContext without change
 * tracking. The two shift reports share one pipeline. First come SQL-side filters from the query
 * and the branch scope, then a grouped lookup of active invoice counts and totals per shift, then
 * in-memory dictionaries of counters and user names. Last come the projection into ShiftReportRow
 * and an optional item-search filter. GetShiftsByCounterAsync folds those rows into one
 * CounterSummaryRow per counter, while the party reports gather invoices, returns, purchases,
 * settlements and ledger revenue into per-party dictionaries and join them onto parties in memory.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService(AppDbContext db, IConfiguration configuration) : IReportService
{
    /// <summary>
    /// Returns one row per shift that passes the query filters and the branch scope, newest first,
    /// with its bill count and sales total.
    /// </summary>
    public async Task<IReadOnlyList<ShiftReportRow>> GetShiftsReportAsync(ShiftsReportQuery query, CancellationToken ct)
    {
        var shifts = db.Shifts.AsNoTracking();

        // Date bounds compare the UTC calendar date of the opening time, and both ends are
        // inclusive: a shift opened at 23:30 UTC on the 5th counts as the 5th whatever the local
        // time was.
        if (query.FromDate is { } from)
            shifts = shifts.Where(s => DateOnly.FromDateTime(s.OpenedAtUtc.UtcDateTime) >= from);
        if (query.ToDate is { } to)
            shifts = shifts.Where(s => DateOnly.FromDateTime(s.OpenedAtUtc.UtcDateTime) <= to);
        if (query.CounterId is { } counterId)
            shifts = shifts.Where(s => s.CounterId == counterId);
        if (query.UserId is { } userId)
            shifts = shifts.Where(s => s.OpenedByUserId == userId);
        // OpenOnly is nullable, and only true restricts the set; null and false both return open
        // and closed shifts.
        if (query.OpenOnly == true)
            shifts = shifts.Where(s => s.Status == ShiftStatus.Open);

        // A null scope applies no branch restriction; otherwise only shifts whose BranchId is in
        // the returned set are kept.
        var scopedBranchIds = await ScopedBranchIdsAsync(ct);
        if (scopedBranchIds is not null)
            shifts = shifts.Where(s => scopedBranchIds.Contains(s.BranchId));

        // Sales per shift in one grouped query, read out of memory below.
        var sales = await db.SalesInvoices
            .Where(i => i.Shift != null && i.Status == SalesInvoiceStatus.Active)
            .GroupBy(i => i.ShiftId)
            .Select(g => new { g.Key, N = g.Count(), Total = g.Sum(i => i.GrandTotal) })
            .ToDictionaryAsync(g => g.Key, ct);

        // Branch and business pairs loaded with query filters ignored, matched against each
        // counter in the in-memory predicate below.
        var tenantBranchIds = await (
            from b in db.Branches.IgnoreQueryFilters()
            join bs in db.Businesses.IgnoreQueryFilters() on b.BusinessId equals bs.Id
            select new
            {
                Id = b.Id,
                b.BusinessId,
                BranchCode = b.Code,
                BusinessCode = bs.Code
            }).ToListAsync(ct);

        // Keyed by counter id for both the tenant predicate and the counter name lookup; query
        // filters are ignored so counters hidden by global filters still resolve.
        var counterMap = await (
            from c in db.Counters.IgnoreQueryFilters()
            join b in db.Branches.IgnoreQueryFilters() on c.BranchId equals b.Id
            join bs in db.Businesses.IgnoreQueryFilters() on b.BusinessId equals bs.Id
            select new
            {
                c.Id,
                c.Name,
                c.BranchId,
                c.BusinessId
            }).ToDictionaryAsync(
            x => x.Id,
            x => x, ct);

        // User names are resolved in memory; a user missing from this dictionary gives a null
        // opener name in the row.
        var names = (await db.Users.Select(u => new { u.Id, u.FullName }).ToListAsync(ct))
            .ToDictionary(x => x.Id, x => x.FullName);

        // Newest shifts first; the later in-memory Where and Select calls keep this order.
        var rows = await shifts.OrderByDescending(s => s.OpenedAtUtc)
            .Select(s => new
            {
                s.Id, s.Number, s.CounterId, s.OpenedByUserId, s.OpenedAtUtc, s.ClosedAtUtc,
                s.Status, s.BranchId, s.OpeningFloat, s.ClosingBook, s.CountedCash, s.Difference,
            })
            .ToListAsync(ct);

        // Client-side tenant predicate. Branch IDs and counter IDs are
        // globally unique, so checking BusinessId (+BranchId) is
        // sufficient.
        var result = rows
            .Where(s =>
            {
                // A shift whose counter is not in the map is dropped from the report.
                if (!counterMap.TryGetValue(s.CounterId, out var c)) return false;
                return tenantBranchIds.Any(b => b.Id == c.BranchId && b.BusinessId == c.BusinessId);
            })
            .Select(s =>
            {
                // A shift without active invoices has no entry, so sale stays null and its bill
                // count and total fall back to 0.
                sales.TryGetValue(s.Id, out var sale);
                var nm = counterMap.TryGetValue(s.CounterId, out var c) ? c.Name : "—";
                // While the shift is open its difference is reported as 0, whatever value is
                // stored.
                var open = s.Status == ShiftStatus.Open;
                return new ShiftReportRow(s.Id, s.Number, nm,
                    names.GetValueOrDefault(s.OpenedByUserId), s.OpenedAtUtc, s.ClosedAtUtc, open,
                    sale?.N ?? 0, sale?.Total ?? 0m,
                    s.OpeningFloat, s.ClosingBook, s.CountedCash, open ? 0m : s.Difference);
            })
            .ToList();

        // The term is trimmed, and null, empty or whitespace-only input skips item filtering. Name
        // and Number match as substrings, Barcode only exactly.
        if (query.SearchItem?.Trim() is { Length: > 0 } term)
        {
            // An invoice on the shift with any matching line qualifies, whatever its status, and
            // Distinct keeps one id per shift.
            var ids = await db.SalesInvoices.AsNoTracking()
                .Where(i => i.Shift != null)
                .Where(i => i.Lines.Any(l => l.Item.Name.Contains(term) || l.Item.Number.Contains(term) || l.Item.Barcode == term))
                .Select(i => i.ShiftId!.Value)
                .Distinct()
                .ToListAsync(ct);
            var set = ids.ToHashSet();
            result = result.Where(r => set.Contains(r.ShiftId)).ToList();
        }

        return result;
    }

    /// <summary>
    /// Runs the same filters and row projection as GetShiftsReportAsync, then sums the rows per
    /// counter into shortage, overage and net cash difference.
    /// </summary>
    public async Task<IReadOnlyList<CounterSummaryRow>> GetShiftsByCounterAsync(ShiftsReportQuery query, CancellationToken ct)
    {
        var shifts = db.Shifts.AsNoTracking();

        if (query.FromDate is { } from)
            shifts = shifts.Where(s => DateOnly.FromDateTime(s.OpenedAtUtc.UtcDateTime) >= from);
        if (query.ToDate is { } to)
            shifts = shifts.Where(s => DateOnly.FromDateTime(s.OpenedAtUtc.UtcDateTime) <= to);
        if (query.CounterId is { } counterId)
            shifts = shifts.Where(s => s.CounterId == counterId);
        if (query.UserId is { } userId)
            shifts = shifts.Where(s => s.OpenedByUserId == userId);
        if (query.OpenOnly == true)
            shifts = shifts.Where(s => s.Status == ShiftStatus.Open);

        var scopedBranchIds = await ScopedBranchIdsAsync(ct);
        if (scopedBranchIds is not null)
            shifts = shifts.Where(s => scopedBranchIds.Contains(s.BranchId));

        // Groups on the non-null ShiftId value so keys are plain Guids; invoices without a shift
        // or not Active are left out.
        var sales = await db.SalesInvoices
            .Where(i => i.ShiftId != null && i.Status == SalesInvoiceStatus.Active)
            .GroupBy(i => i.ShiftId!.Value)
            .Select(g => new { g.Key, N = g.Count(), Total = g.Sum(i => i.GrandTotal) })
            .ToDictionaryAsync(g => g.Key, ct);

        var tenantBranchIds = await (
            from b in db.Branches.IgnoreQueryFilters()
            join bs in db.Businesses.IgnoreQueryFilters() on b.BusinessId equals bs.Id
            select new
            {
                Id = b.Id,
                BranchCode = b.Code,
                b.BusinessId
            }).ToListAsync(ct);

        var counterMap = await (
            from c in db.Counters.IgnoreQueryFilters()
            join b in db.Branches.IgnoreQueryFilters() on c.BranchId equals b.Id
            join bs in db.Businesses.IgnoreQueryFilters() on b.BusinessId equals bs.Id
            select new
            {
                c.Id,
                c.Name,
                c.BranchId,
                c.BusinessId
            }).ToDictionaryAsync(
            x => x.Id,
            x => x, ct);

        // Only counters of the tenant's own branches are kept; their
        // shifts are the only ones reported below.
        counterMap = counterMap.Values
            .Where(c => tenantBranchIds.Any(b => b.Id == c.BranchId && b.BusinessId == c.BusinessId))
            .ToDictionary(c => c.Id);

        IReadOnlyDictionary<Guid, string> names = (await db.Users.Select(u => new { u.Id, u.FullName }).ToListAsync(ct))
            .ToDictionary(x => x.Id, x => x.FullName);

        // Shifts on counters removed from counterMap above are dropped here, in memory, after the
        // SQL filters have run.
        var shiftRows = (await shifts.OrderByDescending(s => s.OpenedAtUtc)
            .Select(s => new
            {
                s.Id, s.Number, s.CounterId, s.OpenedByUserId, s.Status, s.BranchId,
                s.OpenedAtUtc, s.ClosedAtUtc, s.OpeningFloat, s.ClosingBook, s.CountedCash, s.Difference,
            })
            .ToListAsync(ct))
            .Where(s => counterMap.ContainsKey(s.CounterId))
            .ToList();

        var rows = shiftRows
            .Select(s =>
            {
                sales.TryGetValue(s.Id, out var sale);
                var nm = counterMap.TryGetValue(s.CounterId, out var c) ? c.Name : "—";
                var open = s.Status == ShiftStatus.Open;
                return new ShiftReportRow(s.Id, s.Number, nm,
                    names.GetValueOrDefault(s.OpenedByUserId), s.OpenedAtUtc, s.ClosedAtUtc, open,
                    sale?.N ?? 0, sale?.Total ?? 0m,
                    s.OpeningFloat, s.ClosingBook, s.CountedCash, open ? 0m : s.Difference);
            })
            .ToList();

        // The search narrows rows but not shiftRows, which drives the grouping below. A counter
        // whose shifts all miss the search still yields a summary, with zero counts and totals.
        if (query.SearchItem?.Trim() is { Length: > 0 } term)
        {
            var ids = await db.SalesInvoices.AsNoTracking()
                .Where(i => i.Shift != null)
                .Where(i => i.Lines.Any(l => l.Item.Name.Contains(term) || l.Item.Number.Contains(term) || l.Item.Barcode == term))
                .Select(i => i.ShiftId!.Value)
                .Distinct()
                .ToListAsync(ct);
            var set = ids.ToHashSet();
            rows = rows.Where(r => set.Contains(r.ShiftId)).ToList();
        }

        // The branch label is the branch code, or a dash when the code is null or empty.
        var branchName = tenantBranchIds.ToDictionary(b => b.Id, b => b.BranchCode is { Length: > 0 } ? b.BranchCode : "—");

        // LINQ grouping keeps first-occurrence order, so counters come out ordered by their most
        // recent shift.
        var groups = shiftRows.GroupBy(s => s.CounterId);

        return groups.Select(g =>
        {
            var ids = g.Select(x => x.Id).ToHashSet();
            // The search-filtered rows belonging to this counter's shifts; every count and sum
            // below comes from these.
            var big = rows.Where(r => ids.Contains(r.ShiftId)).ToList();
            var c = counterMap.GetValueOrDefault(g.Key);
            // Shortage and overage are summed separately from signed differences. With differences
            // −5, +2 and +3, shortage is 5, overage 5, and the last field, overage minus shortage,
            // is 0. Open shifts add nothing because their difference is 0.
            var shortg = big.Where(r => r.Difference < 0).Sum(r => -r.Difference);
            var ovag = big.Where(r => r.Difference > 0).Sum(r => r.Difference);
            return new CounterSummaryRow(
                g.Key,
                c?.Name ?? "—",
                c is not null ? branchName.GetValueOrDefault(c.BranchId, "—") : "—",
                big.Count,
                big.Count(r => r.IsOpen),
                big.Sum(r => r.Bills),
                big.Sum(r => r.Sales),
                shortg,
                ovag,
                ovag - shortg);
        })
            .ToList();
    }

    /// <summary>
    /// Lists installment-paid invoices dated between lo and hi inclusive, with the EMI figures
    /// derived for each.
    /// </summary>
    public async Task<IReadOnlyList<EmiSaleRow>> GetEmiSalesAsync(DateOnly lo, DateOnly hi, CancellationToken ct)
    {
        // Today is the UTC date, so outstanding amounts depend on the day the report runs.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var rows = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.Date >= lo && i.Date <= hi && i.Outcome != BillOutcome.Cancelled
                        && i.PaymentType == PaymentType.Installment)
            .Select(i => new { Inv = i, Name = i.Party.Name })
            .ToListAsync(ct);
        return rows.Select(x =>
        {
            // The principal column is GrandTotal minus the markup derived by EmiLedger: 1,100 with
            // a markup of 100 gives 1,000.
            var e = EmiLedger.Of(x.Inv, today);
            return new EmiSaleRow(x.Inv.Id, x.Inv.Date, x.Inv.Number, x.Name,
                e.Months, e.MarkupPercent, x.Inv.GrandTotal - e.Markup, e.Markup,
                e.DownPayment, e.Financed, e.Outstanding);
        }).ToList();
    }

    /// <summary>
    /// Ranks parties by ledger revenue from sales invoices in the range and splits it into repeated
    /// and fresh amounts.
    /// </summary>
    public async Task<IReadOnlyList<PartyVolumeRow>> GetPartyVolumeReportAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // All parties are loaded for names and phones; a party missing here shows as "(deleted)"
        // with no phone.
        var info = await db.Parties.AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => (Name: p.Name, Phone: p.Phone), ct);
        // Sales per party is the summed Amount of primary revenue ledger lines posted from sales
        // invoices, keyed by the joined invoice's PartyId. Invoices counts distinct invoice ids,
        // since one invoice can post several revenue lines.
        var rows = await db.GeneralLedgerEntries.AsNoTracking()
            .Where(l => l.PostingDate >= from && l.PostingDate <= to
                        && l.IsPrimary
                        && l.AccountType == AccountType.Revenue
                        && l.DocType == DocType.SalesInvoice)
            .Join(db.SalesInvoices, l => l.DocId, i => i.Id,
                (l, i) => new { i.PartyId, Invoice = i.Id, Credit = l.Amount })
            .GroupBy(x => x.PartyId)
            .Select(g => new
            {
                PartyId = g.Key,
                Invoices = g.Select(x => x.Invoice).Distinct().Count(),
                Sales = g.Sum(x => x.Credit),
            })
            .ToDictionaryAsync(x => x.PartyId, ct);
        // Takes invoices dated in range, neither Unfinalized nor Cancelled, that have a
        // non-deleted primary revenue ledger line. The ledger check ignores query filters and
        // tests IsDeleted itself, and the total uses GrandTotal, not ledger amounts.
        var repeats = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.Date >= from && i.Date <= to
                        && i.Outcome != BillOutcome.Unfinalized
                        && i.Outcome != BillOutcome.Cancelled
                        && db.GeneralLedgerEntries.IgnoreQueryFilters().Any(e =>
                            e.DocType == DocType.SalesInvoice && e.DocId == i.Id
                            && e.IsPrimary && !e.IsDeleted
                            && e.AccountType == AccountType.Revenue))
            .GroupBy(i => i.PartyId)
            .Select(g => new
            {
                PartyId = g.Key,
                Invoices = g.Count(),
                Revenue = g.Sum(i => i.GrandTotal),
            })
            .ToDictionaryAsync(x => x.PartyId, ct);
        var combined = new List<(Guid PartyId, int Invoices, decimal Sales, decimal Repeated, decimal Fresh)>();
        foreach (var x in rows.Values)
        {
            // A party with ledger revenue but no qualifying invoices gets 0 repeated, so all its
            // sales count as fresh. Parties found only in repeats are not listed.
            var repeated = repeats.TryGetValue(x.PartyId, out var r) ? r.Revenue : 0m;
            combined.Add((x.PartyId, x.Invoices, x.Sales, repeated, x.Sales - repeated));
        }
        // Fresh is clamped at zero, so sales of 800 against repeated 950 give 0 rather than −150.
        return combined
            .OrderByDescending(a => a.Sales)
            .Select(a => new PartyVolumeRow(
                a.PartyId,
                info.TryGetValue(a.PartyId, out var p) ? p.Name : "(deleted)",
                info.TryGetValue(a.PartyId, out var pp) ? pp.Phone : null,
                a.Invoices, a.Sales, a.Repeated, Math.Max(0, a.Fresh)))
            .ToList();
    }

    /// <summary>
    /// Totals sales, returns, purchases and settlements per non-walk-in party for the inclusive
    /// date range, optionally limited to one kind.
    /// </summary>
    public async Task<IReadOnlyList<PartySummaryRow>> GetPartySummaryReportAsync(DateOnly lo, DateOnly hi, BusinessPlatform.Domain.Enums.PartyKind? kind, CancellationToken ct)
    {
        // Unfinalized and cancelled bills are left out of sales.
        var sales = await db.SalesInvoices.AsNoTracking()
            .Where(i => i.Date >= lo && i.Date <= hi && i.Outcome != BillOutcome.Unfinalized
                        && i.Outcome != BillOutcome.Cancelled)
            .GroupBy(i => i.PartyId)
            .Select(g => new { Party = g.Key, Count = g.Count(), Total = g.Sum(i => i.GrandTotal) })
            .ToDictionaryAsync(g => g.Party, ct);
        // Sales returns, purchases and purchase returns are filtered by date only, with no outcome
        // or status check.
        var salesReturns = await db.SalesReturns.AsNoTracking()
            .Where(r => r.Date >= lo && r.Date <= hi)
            .GroupBy(r => r.PartyId)
            .Select(g => new { Party = g.Key, Total = g.Sum(r => r.GrandTotal) })
            .ToDictionaryAsync(g => g.Party, g => g.Total, ct);
        var purchases = await db.Purchases.AsNoTracking()
            .Where(p => p.Date >= lo && p.Date <= hi)
            .GroupBy(p => p.PartyId)
            .Select(g => new { Party = g.Key, Count = g.Count(), Total = g.Sum(p => p.GrandTotal) })
            .ToDictionaryAsync(g => g.Party, ct);
        var purchaseReturns = await db.PurchaseReturns.AsNoTracking()
            .Where(r => r.Date >= lo && r.Date <= hi)
            .GroupBy(r => r.PartyId)
            .Select(g => new { Party = g.Key, Total = g.Sum(r => r.GrandTotal) })
            .ToDictionaryAsync(g => g.Party, g => g.Total, ct);
        // Only Receipt and Payment settlements count. Receipts sum into In and payments into Out,
        // both in BaseAmount.
        var settled = await db.Settlements.AsNoTracking()
            .Where(s => s.Date >= lo && s.Date <= hi
                        && (s.SettlementType == SettlementType.Receipt || s.SettlementType == SettlementType.Payment))
            .GroupBy(s => s.PartyId)
            .Select(g => new
            {
                Party = g.Key,
                In = g.Where(s => s.SettlementType == SettlementType.Receipt).Sum(s => s.BaseAmount),
                Out = g.Where(s => s.SettlementType == SettlementType.Payment).Sum(s => s.BaseAmount),
            })
            .ToDictionaryAsync(g => g.Party, ct);
        // Walk-in parties are never listed. The kind filter and name ordering run in memory, with
        // names compared case-insensitively under Turkish culture rules.
        return (await db.Parties.AsNoTracking()
            .Where(p => !p.IsWalkIn)
            .Select(p => new { p.Id, p.Name, p.Phone, p.Kind, p.IsActive, p.Balance })
            .ToListAsync(ct))
            .Where(p => kind is null || p.Kind == kind)
            .OrderBy(p => p.Name, StringComparer.Create(new("tr-TR"), ignoreCase: true))
            .Select(p =>
            {
                // A party missing from any dictionary gets zero counts and totals, and the return
                // totals fall back to 0m through GetValueOrDefault.
                sales.TryGetValue(p.Id, out var s);
                purchases.TryGetValue(p.Id, out var p2);
                settled.TryGetValue(p.Id, out var st);
                // The balance is split by sign with a 0.005 dead zone. A balance of 12.50 gives
                // 12.50 and 0, −3 gives 0 and 3, and 0.004 gives 0 in both.
                return new PartySummaryRow(p.Id, p.Name, p.Phone, p.Kind, p.IsActive,
                    s?.Count ?? 0, s?.Total ?? 0m, salesReturns.GetValueOrDefault(p.Id),
                    p2?.Count ?? 0, p2?.Total ?? 0m, purchaseReturns.GetValueOrDefault(p.Id),
                    st?.In ?? 0m, st?.Out ?? 0m,
                    p.Balance > 0.005m ? p.Balance : 0m,
                    p.Balance < -0.005m ? -p.Balance : 0m);
            }).ToList();
    }
}
