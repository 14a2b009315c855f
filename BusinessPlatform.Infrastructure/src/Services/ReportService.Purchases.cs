/*
 * Builds the purchase register for a date range, limited to the current branch when one is set.
 * Two queries gather the rows: purchases dated in the period, and purchases dated earlier but
 * voided within it, which are flagged Void. Their ids then drive lookups for line discounts,
 * payment methods, payment legs and replacement-link numbers. Each document becomes one register
 * row, and BuildRegister gets the original range.
 */
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Read-only business reporting.</summary>
public sealed partial class ReportService : IReportService
{
    public async Task<DocumentRegisterReport> PurchaseReportAsync(DateOnly from, DateOnly to, bool taxableOnly, CancellationToken ct)
    {
        // Runs before every query here, since they all filter on _branch; a null _branch admits
        // every branch.
        await ScopeBranchAsync(ct);

        DateOnly lo = from, hi = to;
        // Both id sets come from voids of purchase targets around lo and hi; the first gates
        // cancelled bills inside the period, the second picks up older bills.
        var (voidedLater, voidedHere) = VoidsAround(AllocationTargetType.Purchase, lo, hi);

        var inPeriod = await _db.Purchases.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Join(_db.PartiesForDocuments.AsNoTracking(), b => b.PartyId, p => p.Id, (b, p) => new { b, p })
            .Where(x => x.b.Date >= lo && x.b.Date <= hi
                        // Real documents, plus voided ones cancelled after the period.
                        && (x.b.Status != DocumentStatus.Cancelled || voidedLater.Contains(x.b.Id))
                        && (!taxableOnly || x.b.TaxTotal > 0))
            .OrderBy(x => x.b.Date).ThenBy(x => x.b.Number)
            .Select(x => new
            {
                x.b.Id, x.b.Date, x.b.Number, Party = x.p.Name, x.b.SubTotal, x.b.DiscountTotal,
                x.b.TaxTotal, x.b.FreightTotal, x.b.GrandTotal, x.b.PaidAmount, x.b.Status, x.b.CreatedAtUtc,
                x.b.ChangeAmount, x.b.SettledOutstanding, x.b.ContainerCreditTotal, x.b.DocumentDiscount,
                x.b.ReturnSettled, x.b.ReplacesPurchaseId, x.b.ReplacedByPurchaseId,
                Void = false
            })
            .ToListAsync(ct);

        // Documents dated before the period but voided within it.
        var voidedEarlier = await _db.Purchases.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Join(_db.PartiesForDocuments.AsNoTracking(), b => b.PartyId, p => p.Id, (b, p) => new { b, p })
            .Where(x => x.b.Date < lo
                        && voidedHere.Contains(x.b.Id)
                        && (!taxableOnly || x.b.TaxTotal > 0))
            .Select(x => new
            {
                x.b.Id, x.b.Date, x.b.Number, Party = x.p.Name, x.b.SubTotal, x.b.DiscountTotal,
                x.b.TaxTotal, x.b.FreightTotal, x.b.GrandTotal, x.b.PaidAmount, x.b.Status, x.b.CreatedAtUtc,
                x.b.ChangeAmount, x.b.SettledOutstanding, x.b.ContainerCreditTotal, x.b.DocumentDiscount,
                x.b.ReturnSettled, x.b.ReplacesPurchaseId, x.b.ReplacedByPurchaseId,
                Void = true
            })
            .ToListAsync(ct);

        // Only the in-period part is sorted by date and number; the earlier voided rows follow it
        // in whatever order the database returned them.
        var docs = inPeriod.Concat(voidedEarlier).ToList();

        // This holds the ids of both groups, so voided earlier bills still get their line
        // discounts, payment methods and legs looked up.
        var ids = docs.Select(d => d.Id).ToList();
        // Sums each bill's line discounts, repeating the branch filter on the lines through their
        // parent purchase.
        var lineDisc = await LineDiscountByDocAsync(
            _db.PurchaseLines.AsNoTracking()
                .Where(l => _branch == null || _db.Purchases.Any(p => p.Id == l.PurchaseId && p.BranchId == _branch))
                .Where(l => ids.Contains(l.PurchaseId))
                .GroupBy(l => l.PurchaseId)
                .Select(g => new DocAgg(g.Key, g.Sum(x => x.DiscountAmount))), ct);

        var paidVia = await PaidViaByDocAsync(AllocationTargetType.Purchase, ids, ct);
        var legs = await PaymentLegsByDocAsync(AllocationTargetType.Purchase, ids, ct);
        // Both link ids of every document are looked up; null ones are dropped.
        var links = await ResolveTargetNumbersAsync(docs.SelectMany(d => new[] { d.ReplacesPurchaseId, d.ReplacedByPurchaseId })
            .Where(i => i != null).Select(i => (AllocationTargetType.Purchase, i!.Value)), ct);
        // Yields null when the id is null or no number was resolved for it.
        DocumentLink? Link(Guid? id) => id is { } v && links.TryGetValue(v, out var n) ? new DocumentLink(v, n) : null;
        var rows = docs.Select(d =>
        {
            // A bill with no lines has no entry, which leaves ld at its default.
            lineDisc.TryGetValue(d.Id, out var ld);
            // A bill voided before the period keeps its row with no money on it.
            var z = d.Void ? 0m : 1m;
            // Discount adds header, document and line discounts. Outstanding is floored at zero: a
            // total of 100 with 60 paid and 50 return-settled gives max(0, -10) = 0. For void rows
            // z = 0 blanks the amounts, and the links are dropped, while status, payment method
            // and legs are kept.
            return new DocumentRegisterRow(d.Id, d.Date, d.Number, d.Party, z * d.SubTotal, z * (d.DiscountTotal + d.DocumentDiscount + ld),
                z * d.TaxTotal, z * d.GrandTotal, z * d.PaidAmount, z * Math.Max(0m, d.GrandTotal - d.PaidAmount - d.ReturnSettled),
                d.Status.ToString(), z * d.FreightTotal, 0m, paidVia.GetValueOrDefault(d.Id), d.CreatedAtUtc,
                z * d.ChangeAmount, z * d.SettledOutstanding, Payments: legs.GetValueOrDefault(d.Id),
                Replaces: d.Void ? null : Link(d.ReplacesPurchaseId), ReplacedBy: d.Void ? null : Link(d.ReplacedByPurchaseId));
        }).ToList();
        return BuildRegister(from, to, rows);
    }
}
