using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PurchaseService
{
    public async Task<PurchasePagedResult> ListAsync(PurchaseListFilter filter, CancellationToken ct)
    {
        var tenant = _tenant.TenantId;
        var q = from p in _db.Purchases.AsNoTracking()
                where p.TenantId == tenant && !p.IsDeleted
                select p;

        if (filter.FromDate is { } from) q = q.Where(p => p.Date >= from);
        if (filter.ToDate is { } to) q = q.Where(p => p.Date <= to);

        // Own-branch scoping: a scoped user sees only their branch's purchases.
        if (await _auth.OwnBranchScopeAsync(ct) is { } scopeBranch) q = q.Where(p => p.BranchId == scopeBranch);
        else if (filter.BranchId is not null) q = q.Where(p => p.BranchId == filter.BranchId);

        // An explicit status filter wins, so asking for Cancelled returns cancelled rows even when
        // IncludeCancelled is false.
        if (filter.Status is not null) q = q.Where(p => p.Status == filter.Status);
        else if (!filter.IncludeCancelled) q = q.Where(p => p.Status != DocumentStatus.Cancelled);

        // The supplier-name filter and the free-text query can both apply, and a row must then
        // match both.
        if (!string.IsNullOrWhiteSpace(filter.NameQuery))
            q = q.Where(p => _db.Parties.Any(pa => pa.Id == p.PartyId && pa.Name.Contains(filter.NameQuery)));

        if (!string.IsNullOrWhiteSpace(filter.Query))
        {
            // Only the free-text query is trimmed; the name query is matched exactly as given.
            var s = filter.Query.Trim();
            q = q.Where(x =>
                x.Number.Contains(s)
                || x.SupplierInvoiceNo.Contains(s)
                || _db.Parties.Any(pa => pa.Id == x.PartyId && (pa.Name.Contains(s)
                    || (pa.Phone != null && pa.Phone.Contains(s)) || (pa.Mobile != null && pa.Mobile.Contains(s)))));
        }

        // The count runs on the filtered query before the join and paging, so the total covers
        // every match, not just this page.
        var total = await q.CountAsync(ct);

        // The left join keeps purchases whose party row is missing, with an empty supplier name.
        // CreatedAtUtc breaks ties between purchases on the same date so page boundaries stay
        // stable.
        var rows = await (from p in q
                          join pa in _db.Parties on p.PartyId equals pa.Id into pj
                          from pa in pj.DefaultIfEmpty()
                          orderby p.Date descending, p.CreatedAtUtc descending
                          select new { Pur = p, Name = pa != null ? pa.Name : "" })
            .Skip(filter.Skip).Take(filter.Take).ToListAsync(ct);

        var qty = await LoadPurchaseQtyAsync(rows.Select(x => x.Pur.Id), ct);

        var clerks = await _clerkCache.ResolveAsync(rows.Select(x => x.Pur.CreatedByUserId), ct);

        // Each row's payment wording from its own cash/bank allocations — one
        // grouped read for the page.
        var ids = rows.Select(x => x.Pur.Id).ToList();
        // A purchase paid both ways gets both method names, de-duplicated and sorted, so its label
        // does not depend on allocation order. Other payment methods never show here.
        var payByPurchase = (await _db.PaymentAllocations.AsNoTracking()
            .Where(a => ids.Contains(a.OriginId) && a.OriginType == PaymentOriginKind.Purchase)
            .Join(_db.Payments, a => a.PaymentId, p => p.Id, (a, p) => new { a.OriginId, p.Method })
            .Where(x => x.Method == PaymentMethod.Cash || x.Method == PaymentMethod.Bank)
            .Select(x => new { x.OriginId, x.Method })
            .ToListAsync(ct))
            .GroupBy(x => x.OriginId)
            .ToDictionary(g => g.Key, g => g.Select(y => y.Method.ToString()).Distinct().OrderBy(x => x).ToList());

        // All of the tenant's branches are read, not just those on the page; a branch id with no
        // entry gives a null branch name.
        var branchNames = await _db.Branches.AsNoTracking().Where(b => b.TenantId == tenant)
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        // Replacement chains ride along — one query for the page.
        var links = await Links.BatchAsync(_db, rows.SelectMany(x => new[] { x.Pur.ReplacesPurchaseId, x.Pur.ReplacedByPurchaseId }).Where(g => g is not null).Select(g => g!.Value), ct);

        // Matched totals — one grouped read for the whole page.
        var matched = await AllocTotals.ForPurchasesAsync(_db, rows.Select(x => x.Pur.Id), ct);

        var items = rows.Select(x =>
        {
            var id = x.Pur.Id;
            var number = x.Pur.Number;
            var supplier = x.Name;
            var date = x.Pur.Date;
            var type = x.Pur.PurchaseType;
            var status = x.Pur.Status;
            var grandTotal = x.Pur.GrandTotal;
            var paid = x.Pur.PaidAmount;
            var returnAmount = x.Pur.ReturnSettled;
            var createdAt = x.Pur.CreatedAtUtc;
            var createdBy = clerks.GetValueOrDefault(x.Pur.CreatedByUserId);
            var paidBy = PaymentLabel(payByPurchase.GetValueOrDefault(x.Pur.Id));
            var branch = x.Pur.BranchId is { } bid ? branchNames.GetValueOrDefault(bid) : null;
            var replaces = links.Of(x.Pur.ReplacesPurchaseId);
            var replacedBy = links.Of(x.Pur.ReplacedByPurchaseId);
            var partyId = x.Pur.PartyId;
            var units = qty.GetValueOrDefault(x.Pur.Id);
            var currency = x.Pur.Currency;
            var exchangeRate = x.Pur.ExchangeRate;
            var foreignTotal = x.Pur.ForeignTotal;
            var foreignPaid = x.Pur.ForeignPaid;
            // A purchase with no matched entry gets the default totals rather than an error.
            var paidInFull = matched?.GetValueOrDefault(x.Pur.Id).Paid;
            var returnedInFull = matched?.GetValueOrDefault(x.Pur.Id).Returned;
            return new PurchaseListItem(id, number, supplier, date, type, status, grandTotal,
                paid, returnAmount, createdAt, createdBy, paidBy, branch, replaces, replacedBy, partyId, units,
                currency, exchangeRate, foreignTotal, foreignPaid, paidInFull, returnedInFull);
        }).ToList();

        return new PurchasePagedResult(items, total, filter.Skip, filter.Take);
    }

    /// <summary>
    /// Returns base units per line unit for each (product, unit) pair on one purchase. Example: 3
    /// paid plus 1 free line units holding 48 base units in total give a factor of 12.
    /// </summary>
    private async Task<Dictionary<(Guid, Guid), decimal>> LoadLineFactorsAsync(Guid purchaseId, CancellationToken ct)
    {
        // Lines with no paid or free quantity are dropped here, so the division below never has a
        // zero divisor.
        var lines = await _db.PurchaseLines.AsNoTracking()
            .Where(l => l.PurchaseId == purchaseId && l.Qty + l.FreeQty > 0)
            .Select(l => new { l.ProductId, l.UnitId, l.Qty, l.FreeQty, l.QtyBase })
            .ToListAsync(ct);

        // Lines of the same product and unit are pooled, and the factor is their combined base
        // quantity over their combined quantity, not an average of per-line factors.
        return lines
            .GroupBy(l => (l.ProductId, l.UnitId))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.QtyBase) / g.Sum(x => x.Qty + x.FreeQty));
    }
}
