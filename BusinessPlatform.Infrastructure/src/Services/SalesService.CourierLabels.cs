/*
 * Builds one page of courier label rows for sales invoices. Invoices joined to their parties are
 * filtered by branch, van warehouse, search text, date range, outstanding balance, courier and
 * dispatch state, then counted, sorted and paged. For the ids on that page, batched lookups fetch
 * line items, the latest matched consignment and each invoice's branch as sender. These are merged
 * in memory into row DTOs, while the total count covers every filtered row, not just the page.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    public async Task<PagedResult<CourierLabelRowDto>> CourierLabelsAsync(
        PageRequest page, string? courier, bool codOnly, CancellationToken ct)
    {
        // Scope to the caller's branch, mirroring SalesInvoices: branch staff see only
        // their own invoices; an explicit filter (the global switcher) still applies.
        var access = await _branch.GetAsync(ct);
        // A van seller sees only invoices from the van's warehouse; with no van assigned,
        // Guid.Empty becomes the warehouse to match.
        var labelVan = access.IsVanSeller;
        var labelVanWh = access.Van?.WarehouseId ?? Guid.Empty;
        var branch = access.FilterBranchId;
        var query = _db.SalesInvoices.AsNoTracking()
            .Where(bx => branch == null || bx.BranchId == branch)
            .Where(i => !labelVan || i.WarehouseId == labelVanWh)
            .Join(_db.PartiesForDocuments.AsNoTracking(), inv => inv.PartyId, p => p.Id,
                (inv, p) => new { inv, p })
            .Where(x => x.inv.Status != DocumentStatus.Cancelled && !x.p.IsSystemWalkIn)
            .Select(x => new
            {
                inv = x.inv,
                Name = x.p.Name,
                Phone = x.p.Phone,
                AddressLine = x.p.AddressLine,
                City = x.p.City,
            });

        // Each pattern adds its own Where, so a row must match every term, each in the number,
        // party name or phone; backslash is the escape character.
        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            foreach (var pat in SearchTerms.Patterns(page.Search))
                query = query.Where(x =>
                    EF.Functions.ILike(x.inv.Number, pat, "\\")
                    || EF.Functions.ILike(x.Name, pat, "\\")
                    || (x.Phone != null && EF.Functions.ILike(x.Phone, pat, "\\")));
        }

        if (page.From is { } lf)
            query = query.Where(x => x.inv.Date >= lf);
        if (page.To is { } lt)
            query = query.Where(x => x.inv.Date <= lt);

        // Outstanding is GrandTotal minus PaidAmount, RewardRedeemed and ReturnSettled, and must
        // exceed half a cent to absorb rounding; 100 - 99.99 - 0 - 0 = 0.01 is kept, while 100 -
        // 60 - 10 - 30 = 0 is dropped.
        if (codOnly)
            query = query.Where(x =>
                x.inv.GrandTotal - x.inv.PaidAmount - x.inv.RewardRedeemed - x.inv.ReturnSettled > .005m);

        var consignments = _db.CourierConsignments.AsNoTracking();
        // Parsing ignores case; a null or unrecognised courier fails to parse, and no courier
        // filter is applied.
        if (Enum.TryParse<CourierProvider>(courier, true, out var provider))
            query = query.Where(x => consignments.Any(c => c.MatchedInvoiceId == x.inv.Id && c.Courier == provider));

        // Dispatched means any matched consignment from any courier, and it combines with the
        // courier filter above.
        if (page.IsFilter("dispatched"))
            query = query.Where(x => consignments.Any(c => c.MatchedInvoiceId == x.inv.Id));
        else if (page.IsFilter("undispatched"))
            query = query.Where(x => !consignments.Any(c => c.MatchedInvoiceId == x.inv.Id));

        var cid = await query.CountAsync(ct);

        // When Apply returns null, newest date first is the default order; otherwise date
        // descending is the secondary key.
        var ordered = SortMap.For(query)
                .Add("date", x => x.inv.Date)
                .Add("number", x => x.inv.Number)
                .Add("party", x => x.Name)                // packet recipient
                .Add("cod", x => x.inv.GrandTotal - x.inv.PaidAmount - x.inv.RewardRedeemed - x.inv.ReturnSettled)
                .Apply(query, page.Sort)
                ?.ThenByDescending(x => x.inv.Date)
            ?? query.OrderByDescending(x => x.inv.Date);

        // CreatedAtUtc and Number break ties, so rows keep a fixed order and consecutive pages
        // neither repeat nor skip invoices.
        var rows = await ordered.ThenByDescending(x => x.inv.CreatedAtUtc).ThenByDescending(x => x.inv.Number)
            .Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);

        // Resolve each invoice's actual consignment in one query: the most recently
        // ordered one (the latest attempt). The whole page is batched into one
        // invoice list rather than one query per row.
        var ids = rows.Select(r => r.inv.Id).ToList();
        // Sorting by LineNo before the in-memory GroupBy keeps each invoice's lines in line order,
        // because grouping preserves source order within a group.
        var linesBy = (await _db.SalesInvoiceLines.AsNoTracking()
                // resolve the product even if it was later archived
                .Join(_db.Products.IgnoreQueryFilters().AsNoTracking(),
                    l => l.ProductId, pr => pr.Id, (l, pr) => new { l, pr })
                .Where(x => ids.Contains(x.l.SalesInvoiceId))
                .OrderBy(x => x.l.LineNo)
                .Select(x => new { x.l.SalesInvoiceId, x.pr.Name, x.l.Qty })
                .ToListAsync(ct))
            .GroupBy(l => l.SalesInvoiceId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // The sort key falls back to CreatedAtUtc when OrderedAt is null; a consignment ordered at
        // 10:00 loses to an unordered one created at 11:00.
        var parcelBy = (await consignments.AsNoTracking()
                .Where(c => c.MatchedInvoiceId != null && ids.Contains(c.MatchedInvoiceId!.Value))
                .Select(c => new { Inv = c.MatchedInvoiceId!.Value, c.Courier, c.ConsignmentNo,
                    c.TrackingCode, c.PhoneNormalized, c.OrderedAt, c.CreatedAtUtc })
                .ToListAsync(ct))
            .GroupBy(c => c.Inv)
            .ToDictionary(g => g.Key,
                g => g.OrderByDescending(c => c.OrderedAt ?? c.CreatedAtUtc).First());

        // Each invoice's own branch — the viewer may see invoices from many branches.
        var branchIds = rows.Select(r => r.inv.BranchId).Where(b => b.HasValue).Select(b => b!.Value).Distinct().ToList();
        // The branch query is skipped when no row has a branch; query filters are bypassed, so the
        // business is restricted explicitly by CurrentBusinessId.
        var branches = branchIds.Count == 0
            ? new Dictionary<Guid, (string Name, string AddressLine, string? Phone)>()
            : (await _db.Branches.IgnoreQueryFilters().AsNoTracking()
                    .Where(b => b.BusinessId == _db.CurrentBusinessId && branchIds.Contains(b.Id))
                    .Select(b => new { b.Id, b.Name, b.AddressLine, b.Phone }).ToListAsync(ct))
                .ToDictionary(b => b.Id, b => (b.Name, b.AddressLine, b.Phone));

        // The flag is true only with more than one active branch, and every row carries the same
        // value.
        var multi = (await _db.Branches.AsNoTracking().CountAsync(b => b.IsActive, ct)) > 1;

        var items = rows.Select(r =>
        {
            // Packet contents: qty + short name, in line order.
            var ls = linesBy.GetValueOrDefault(r.inv.Id);
            // Null when no consignment matched, which leaves the courier, consignment number and
            // tracking code null in the row.
            var parcel = parcelBy.GetValueOrDefault(r.inv.Id);
            // Sender = the invoice's OWN branch.
            var br = r.inv.BranchId != null && branches.TryGetValue(r.inv.BranchId.Value, out var b0) ? b0
                : ((string Name, string AddressLine, string? Phone)?)null;
            // Sender fields are null when the invoice has no branch or its branch was not found;
            // the item count is 0 when there are no lines.
            return new CourierLabelRowDto(
                r.inv.Id, r.inv.Number, r.inv.Date, r.Name, r.Phone, r.AddressLine, r.City,
                r.inv.GrandTotal - r.inv.PaidAmount - r.inv.RewardRedeemed - r.inv.ReturnSettled,
                r.inv.GrandTotal, ls?.Count ?? 0,
                ls?.Select(l => new CourierLabelItemDto(l.Name, l.Qty)).ToList() ?? [],
                r.inv.Notes, br?.Name, br?.AddressLine, br?.Phone, multi,
                parcel?.Courier.ToString(), parcel?.ConsignmentNo, parcel?.TrackingCode);
        }).ToList();

        // cid was counted before Skip/Take, so it is the full filtered total.
        return new PagedResult<CourierLabelRowDto>(items, cid, page.NormalizedPage, page.NormalizedSize);
    }
}
