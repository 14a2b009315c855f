/*
 * Builds an accounts-receivable or accounts-payable ageing report as of a given date. Each open
 * amount becomes a (party, due date, amount) row: for a past as-of date the rows are rebuilt from
 * documents, payments and returns dated by then, and otherwise they come from the balances still
 * open on invoices or purchases. For receivables, rows from UncoveredDuesAsync are added. The rows
 * are then grouped by party, put into four age buckets measured from the as-of date, labelled with
 * names fetched in one query, and summed into report totals.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<AgeingReport> AgeingAsync(bool receivables, DateOnly asOf, CancellationToken ct)
    {
        // Only Item1 of the tuple from BusinessClock.TodayAsync is used, as the date that decides
        // whether as-of lies in the past.
        var today = (await BusinessClock.TodayAsync(_db, ct)).Item1;
        // A past as-of is rebuilt from history; today or a future as-of
        // buckets the currently open balances by their due date.
        List<(Guid, DateOnly, decimal)> rows;
        // When as-of equals today the live balances are used. Rows are kept only when their open
        // amount exceeds 0.0005, so 100 billed against 99.9996 paid (0.0004 left) is left out. A
        // missing due date falls back to the document date.
        if (asOf < today)
            rows = await AgeingAsOfAsync(receivables, asOf, ct);
        else rows = receivables
            ? await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled > 0.0005m && i.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Draft)
                .Select(i => new ValueTuple<Guid, DateOnly, decimal>(i.PartyId, i.DueDate ?? i.Date, i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled))
                .ToListAsync(ct)
            : await _db.Purchases.AsNoTracking()
                .Where(p => p.GrandTotal - p.PaidAmount - p.ReturnSettled > 0.0005m && p.Status != DocumentStatus.Cancelled && p.Status != DocumentStatus.Draft)
                .Select(p => new ValueTuple<Guid, DateOnly, decimal>(p.PartyId, p.DueDate ?? p.Date, p.GrandTotal - p.PaidAmount - p.ReturnSettled))
                .ToListAsync(ct);
        // Open agent dues (peer-settlement disbursal accrual
        // only) join the AR book, so the aging agrees with the
        // party-ledger and control balance.
        if (receivables)
            rows.AddRange(await UncoveredDuesAsync(rows, ct));
        // One grouped query for every party's name rather than a query
        // per party.
        var distinctPartyIds = rows.Select(x => x.Item1).Distinct().ToList();
        // With no rows the query is skipped and an empty dictionary is used instead.
        var names = distinctPartyIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.PartiesForDocuments.AsNoTracking()
                .Where(p => distinctPartyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // AgeingRow carries the positional (PartyId, PartyName, Current, 31-60, 61-90, Over90, Total)
        // signature.
        var grouped = rows.GroupBy(x => x.Item1).Select(g =>
            {
                // Each party's rows are bucketed separately, so the four sums start at zero for
                // every group.
                decimal current = 0m, days31to60 = 0m, days61to90 = 0m, over90 = 0m;
                foreach (var row in g)
                {
                    // Age is the number of days from the due date to as-of. A row due 45 days
                    // before as-of gets age 45 and lands in 31-60. A due date after as-of gives a
                    // negative age, which counts as current.
                    var age = asOf.DayNumber - row.Item2.DayNumber;
                    // The bounds are inclusive: age 30 is current, 31 falls in 31-60, and 90 is
                    // the last day of 61-90.
                    if (age <= 30) current += row.Item3;
                    else if (age <= 60) days31to60 += row.Item3;
                    else if (age <= 90) days61to90 += row.Item3;
                    else over90 += row.Item3;
                }
                // A party missing from the name lookup is shown as "Unknown". Total is the sum of
                // the four buckets, so it always matches them.
                return new AgeingRow(g.Key, names.TryGetValue(g.Key, out var name) ? name : "Unknown",
                    current, days31to60, days61to90, over90, current + days31to60 + days61to90 + over90);
            })
            .Where(r => r.Total > 0.0005m).OrderByDescending(r => r.Total).ToList();
        // The report totals sum the filtered rows, so parties dropped by the 0.0005 filter add
        // nothing. They are sorted largest total first.
        return new AgeingReport(asOf, receivables ? "AR" : "AP", grouped,
            grouped.Sum(r => r.Current), grouped.Sum(r => r.Days31to60), grouped.Sum(r => r.Days61to90), grouped.Sum(r => r.Over90), grouped.Sum(r => r.Total));
    }


    /// <summary>The documents open at a past date: everything dated by then, less what live
    /// payments dated by then settled on it and the returns made against it by then.</summary>
    private async Task<List<(Guid, DateOnly, decimal)>> AgeingAsOfAsync(bool receivables, DateOnly asOf, CancellationToken ct)
    {
        // Only allocations aimed at the matching document type count toward settling it.
        var kind = receivables ? AllocationTargetType.SalesInvoice : AllocationTargetType.Purchase;
        // A payment counts only when its own date is on or before as-of and it is not cancelled.
        // Its allocations are summed per target document.
        var paid = (await _db.PaymentAllocations.AsNoTracking()
                .Where(a => a.TargetType == kind)
                .Join(_db.Payments.AsNoTracking().Where(p => p.Status != DocumentStatus.Cancelled && p.Date <= asOf),
                    a => a.PaymentId, p => p.Id, (a, p) => new { a.TargetDocumentId, a.AllocatedAmount })
                .GroupBy(a => a.TargetDocumentId)
                .Select(g => new { g.Key, Amount = g.Sum(a => a.AllocatedAmount) })
                .ToListAsync(ct))
            .ToDictionary(x => x.Key, x => x.Amount);
        // Only returns linked to a document, dated by as-of and not cancelled reduce that
        // document. Their grand totals are summed per document.
        var returned = receivables
            ? (await _db.SalesReturns.AsNoTracking()
                .Where(r => r.SalesInvoiceId != null && r.Date <= asOf && r.Status != DocumentStatus.Cancelled)
                .GroupBy(r => r.SalesInvoiceId!.Value).Select(g => new { g.Key, Amount = g.Sum(r => r.GrandTotal) })
                .ToListAsync(ct)).ToDictionary(x => x.Key, x => x.Amount)
            : (await _db.PurchaseReturns.AsNoTracking()
                .Where(r => r.PurchaseId != null && r.Date <= asOf && r.Status != DocumentStatus.Cancelled)
                .GroupBy(r => r.PurchaseId!.Value).Select(g => new { g.Key, Amount = g.Sum(r => r.GrandTotal) })
                .ToListAsync(ct)).ToDictionary(x => x.Key, x => x.Amount);
        var docs = receivables
            ? await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.Date <= asOf && i.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Draft)
                .Select(i => new { i.Id, i.PartyId, Due = i.DueDate ?? i.Date, i.GrandTotal })
                .ToListAsync(ct)
            : await _db.Purchases.AsNoTracking()
                .Where(p => p.Date <= asOf && p.Status != DocumentStatus.Cancelled && p.Status != DocumentStatus.Draft)
                .Select(p => new { p.Id, p.PartyId, Due = p.DueDate ?? p.Date, p.GrandTotal })
                .ToListAsync(ct);
        // A document with no payment or return gets 0 from GetValueOrDefault. For example, 500
        // billed with 200 paid and 300 returned leaves 0 and is dropped.
        return docs
            .Select(d => (d.PartyId, d.Due, Open: d.GrandTotal - paid.GetValueOrDefault(d.Id) - returned.GetValueOrDefault(d.Id)))
            .Where(d => d.Open > 0.0005m)
            .Select(d => (d.PartyId, d.Due, d.Open))
            .ToList();
    }
}
