/*
 * Builds the sales register for a date range, optionally limited to invoices carrying tax. It
 * first resolves the branch scope and the voids relevant to the range, then loads two sets of
 * invoices. The first set is the invoices dated in the range. The second is earlier-dated invoices
 * voided in the range; these are shown with their money fields zeroed. Per-invoice lookups for
 * line discount, payments, replacement links, parcels and sales channel are then fetched for all
 * ids at once. Each row is projected into a register row before the register is assembled.
 */
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// ScopeBranchAsync must run before any query here, because every query filters on _branch
    /// through its closure.
    /// </summary>
    public async Task<DocumentRegisterReport> SalesReportAsync(
        DateOnly from, DateOnly to, bool taxableOnly, CancellationToken ct)
    {
        // Resolves the branch scope into _branch (null = all branches).
        await ScopeBranchAsync(ct);
        // Both void sets are used only as id filters by the two invoice queries below.
        var (voidedLater, voidedHere) = VoidsAround(AllocationTargetType.SalesInvoice, from, to);

        // A cancelled invoice in the range still appears if its id is in voidedLater; otherwise
        // cancelled invoices are excluded. Results are ordered by date, then number.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Join(_db.PartiesForDocuments.AsNoTracking(),
                  i => i.PartyId, p => p.Id, (i, p) => new { i, p })
            .Where(x => x.i.Date >= from && x.i.Date <= to
                        && (x.i.Status != DocumentStatus.Cancelled || voidedLater.Contains(x.i.Id))
                        && (!taxableOnly || x.i.TaxTotal > 0))
            .OrderBy(x => x.i.Date).ThenBy(x => x.i.Number)
            .Select(x => new
            {
                x.i.Id, x.i.Date, x.i.Number, Party = x.p.Name,
                x.i.SubTotal, x.i.DiscountTotal, x.i.TaxTotal, x.i.ChargesTotal,
                x.i.RoundOff, x.i.GrandTotal, x.i.PaidAmount, x.i.Status,
                x.i.CreatedAtUtc, x.i.ChangeAmount, x.i.SettledOutstanding,
                x.i.SalesChannelId, x.i.RewardRedeemed, x.i.ReturnSettled,
                x.i.IsWholesale, x.i.ReplacesInvoiceId, x.i.ReplacedByInvoiceId,
                x.i.ReimbursableTotal,
                Void = false,
            })
            .ToListAsync(ct);

        // Invoices dated before the range but voided inside it.
        var ghostBoxes = await _db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Join(_db.PartiesForDocuments.AsNoTracking(),
                  i => i.PartyId, p => p.Id, (i, p) => new { i, p })
            .Where(x => x.i.Date < from && voidedHere.Contains(x.i.Id)
                        && (!taxableOnly || x.i.TaxTotal > 0))
            .Select(x => new
            {
                x.i.Id, x.i.Date, x.i.Number, Party = x.p.Name,
                x.i.SubTotal, x.i.DiscountTotal, x.i.TaxTotal, x.i.ChargesTotal,
                x.i.RoundOff, x.i.GrandTotal, x.i.PaidAmount, x.i.Status,
                x.i.CreatedAtUtc, x.i.ChangeAmount, x.i.SettledOutstanding,
                x.i.SalesChannelId, x.i.RewardRedeemed, x.i.ReturnSettled,
                x.i.IsWholesale, x.i.ReplacesInvoiceId, x.i.ReplacedByInvoiceId,
                x.i.ReimbursableTotal,
                Void = true,
            })
            .ToListAsync(ct);

        // In-range invoices come first, followed by the earlier voided ones with no ordering of
        // their own. Zeroing the amounts and clearing wholesale and replacement links lets these
        // rows show without adding to money totals.
        var rows = invoices
            .Concat(ghostBoxes
            .Select(x => x with
            {
                SubTotal = 0m, DiscountTotal = 0m, TaxTotal = 0m, ChargesTotal = 0m,
                RoundOff = 0m, GrandTotal = 0m, PaidAmount = 0m,
                IsWholesale = false, ReplacesInvoiceId = null, ReplacedByInvoiceId = null, ReimbursableTotal = 0m,
            }))
            .ToList();

        // Ids from both sets are included, so every lookup below also covers the zeroed void rows.
        var ids = rows.Select(r => r.Id).ToList();
        // Per-invoice line discount: SUM(DiscountAmount) over its lines.
        var lineDisc = await LineDiscountByDocAsync(
            _db.SalesInvoiceLines.AsNoTracking()
                .Where(x => _branch == null || _db.SalesInvoices
                    .Any(i => i.Id == x.SalesInvoiceId && i.BranchId == _branch))
                .Where(l => ids.Contains(l.SalesInvoiceId))
                .GroupBy(l => l.SalesInvoiceId)
                .Select(g => new DocAgg(g.Key, g.Sum(x => x.DiscountAmount))), ct);
        // Like the other lookups, this is keyed by invoice id; an id with no entry yields the
        // default value in the projection below.
        var paidVia = await PaidViaByDocAsync(AllocationTargetType.SalesInvoice, ids, ct);
        var legs = await PaymentLegsByDocAsync(AllocationTargetType.SalesInvoice, ids, ct);
        // Null link ids are dropped; a row may replace nothing or be replaced by nothing.
        var links = await ResolveTargetNumbersAsync(
            rows.SelectMany(r => new[] { r.ReplacesInvoiceId, r.ReplacedByInvoiceId })
                .Where(i => i != null).Select(i => (AllocationTargetType.SalesInvoice, i!.Value)), ct);
        // Which invoices carry a parcel row.
        var parcels = await ParcelsOfAsync(ids, ct);
        // Channel name, and the platform URL for online channels.
        var chanIds = rows.Where(r => r.SalesChannelId != null)
            .Select(r => r.SalesChannelId!.Value).Distinct().ToList();
        // The database query is skipped when no row has a channel, and an empty dictionary is used
        // instead.
        var channels = chanIds.Count == 0 ? new()
            : (await _db.SalesChannels.AsNoTracking()
                .Where(c => chanIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name, c.IsOnline, c.PlatformUrl })
                .ToListAsync(ct)).ToDictionary(c => c.Id,
                c => (c.Name, c.IsOnline, c.PlatformUrl));
        // Returns null when the id is null or its number was not resolved, so an unresolved
        // replacement shows no link instead of failing.
        DocumentLink? Link(Guid? id) => id is { } v && links.TryGetValue(v, out var n) ? new DocumentLink(v, n) : null;
        var registerRows = rows.Select(r =>
        {
            // A missing channel gives the default tuple, so the name is null and IsOnline is
            // false. As a result, no URL is emitted.
            var ch = r.SalesChannelId is { } cid && channels.TryGetValue(cid, out var c) ? c : default;
            // The line discount is kept apart from the header's DiscountTotal; the register shows
            // the header figure.
            _ = lineDisc.GetValueOrDefault(r.Id);
            // Outstanding is floored at zero. For example, a grand total of 1000 with 600 paid,
            // 150 reward redeemed and 300 return settled gives -50, which is reported as 0. Void
            // rows get no parcel value.
            return new DocumentRegisterRow(r.Id, r.Date, r.Number, r.Party,
                r.SubTotal, r.DiscountTotal, r.TaxTotal, r.GrandTotal, r.PaidAmount,
                Math.Max(0m, r.GrandTotal - r.PaidAmount - r.RewardRedeemed - r.ReturnSettled), r.Status.ToString(),
                r.ChargesTotal, r.RoundOff, paidVia.GetValueOrDefault(r.Id), r.CreatedAtUtc,
                r.ChangeAmount, r.SettledOutstanding, ch.Name, ch.IsOnline, ch.IsOnline ? ch.PlatformUrl : null,
                legs.GetValueOrDefault(r.Id), r.IsWholesale, Link(r.ReplacesInvoiceId), Link(r.ReplacedByInvoiceId),
                r.Void ? null : parcels.GetValueOrDefault(r.Id), r.ReimbursableTotal);
        }).ToList();
        // The range and the rows are passed to BuildRegister in the order described above.
        return BuildRegister(from, to, registerRows);
    }
}
