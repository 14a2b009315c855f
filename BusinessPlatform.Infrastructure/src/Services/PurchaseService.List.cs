/*
 * Builds the paged purchase list by stacking date, branch, status, supplier and free-text filters
 * on one query. It counts every match, then reads a page ordered newest first, joined to supplier
 * names. For that page it batches separate reads for unit quantities, clerk names, cash/bank
 * payment methods, branch names and replacement links, and combines them into each
 * PurchaseListItem. It also holds a helper that derives per product-and-unit base conversion
 * factors from one purchase's lines.
 */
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
    public async Task<PagedResult<PurchaseListItem>> ListAsync(PageRequest page, CancellationToken ct)
    {
        // Untracked base query; each filter below only narrows it, and nothing runs in the
        // database until CountAsync.
        var q = from p in _db.Purchases.AsNoTracking()
                select p;

        // Both date bounds are inclusive, and either may be absent.
        if (page.From is { } from) q = q.Where(p => p.Date >= from);
        if (page.To is { } to) q = q.Where(p => p.Date <= to);

        // Own-branch scoping: a scoped user sees only their branch's purchases.
        if ((await _branch.GetAsync(ct)).FilterBranchId is { } scopeBranch) q = q.Where(p => p.BranchId == scopeBranch);

        // An explicit status filter wins, so asking for Cancelled returns cancelled rows; without
        // one, cancelled rows are left out.
        if (Enum.TryParse<DocumentStatus>(page.Filter, true, out var status)) q = q.Where(p => p.Status == status);
        else q = q.Where(p => p.Status != DocumentStatus.Cancelled);

        // The supplier filter and the free-text query can both apply, and a row must then
        // match both.
        if (page.PartyId is { } supplier)
            q = q.Where(p => p.PartyId == supplier);

        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            // The free-text query is trimmed before matching.
            var s = page.Search.Trim();
            // A row matches if the trimmed text appears in its number, its supplier invoice
            // number, or its party's name or non-null phone, checked through a correlated subquery
            // on Parties.
            q = q.Where(x =>
                x.Number.Contains(s)
                || x.SupplierInvoiceNo.Contains(s)
                || _db.Parties.Any(pa => pa.Id == x.PartyId && (pa.Name.Contains(s)
                    || (pa.Phone != null && pa.Phone.Contains(s)))));
        }

        // Counted before Skip/Take, so the total covers every matching row and not just this page.
        var total = await q.CountAsync(ct);

        // The left join keeps purchases whose party row is missing, giving them an empty supplier
        // name. CreatedAtUtc breaks ties between purchases on the same date.
        var rows = await (from p in q
                          join pa in _db.Parties on p.PartyId equals pa.Id into pj
                          from pa in pj.DefaultIfEmpty()
                          orderby p.Date descending, p.CreatedAtUtc descending
                          select new { Pur = p, Name = pa != null ? pa.Name : "" })
            .Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);

        // Quantities and the reads after this one cover only the ids on this page.
        var qty = await LoadPurchaseQtyAsync(rows.Select(x => x.Pur.Id), ct);

        // Creator ids are deduplicated before lookup; an id with no display name yields null at
        // the row.
        var clerks = await _users.GetDisplayNamesAsync(rows.Select(x => x.Pur.CreatedByUserId).Distinct().ToList(), ct);

        // Each row's payment wording from its own cash/bank allocations — one
        // grouped read for the page.
        var ids = rows.Select(x => x.Pur.Id).ToList();
        // Cancelled payments and methods other than Cash or Bank are dropped. The method names per
        // purchase are deduplicated and sorted, so a purchase paid by both gets ["Bank", "Cash"].
        // Purchases with no such allocation are absent, so PaymentLabel receives null for them.
        var payByPurchase = (await _db.PaymentAllocations.AsNoTracking()
            .Where(a => ids.Contains(a.TargetDocumentId) && a.TargetType == AllocationTargetType.Purchase)
            .Join(_db.Payments.Where(p => p.Status != DocumentStatus.Cancelled), a => a.PaymentId, p => p.Id, (a, p) => new { OriginId = a.TargetDocumentId, p.Method })
            .Where(x => x.Method == PaymentMethod.Cash || x.Method == PaymentMethod.Bank)
            .Select(x => new { x.OriginId, x.Method })
            .ToListAsync(ct))
            .GroupBy(x => x.OriginId)
            .ToDictionary(g => g.Key, g => g.Select(y => y.Method.ToString()).Distinct().OrderBy(x => x).ToList());

        // Every branch is loaded, not only those on this page.
        var branchNames = await _db.Branches.AsNoTracking()
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        // Replacement chains ride along — one query for the page.
        var linkIds = rows.SelectMany(x => new[] { x.Pur.ReplacesPurchaseId, x.Pur.ReplacedByPurchaseId }).Where(g => g is not null).Select(g => g!.Value).Distinct().ToList();
        // No query is made when the page has no replacement links; an id with no purchase row
        // resolves to null.
        var links = linkIds.Count == 0 ? new Dictionary<Guid, DocumentLink>() : await _db.Purchases.AsNoTracking()
            .Where(p => linkIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => new DocumentLink(p.Id, p.Number), ct);
        DocumentLink? LinkOf(Guid? id) => id is { } g ? links.GetValueOrDefault(g) : null;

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
            // A purchase without a BranchId, or with an unknown one, gets a null branch name.
            var branch = x.Pur.BranchId is { } bid ? branchNames.GetValueOrDefault(bid) : null;
            var replaces = LinkOf(x.Pur.ReplacesPurchaseId);
            var replacedBy = LinkOf(x.Pur.ReplacedByPurchaseId);
            var partyId = x.Pur.PartyId;
            // A purchase with no lines has no entry in qty, so units is null.
            var units = qty.GetValueOrDefault(x.Pur.Id);
            var currency = x.Pur.Currency;
            var exchangeRate = x.Pur.ExchangeRate;
            var foreignTotal = x.Pur.ForeignTotal;
            var foreignPaid = x.Pur.ForeignPaid;
            // No matched totals are kept for purchases here, so both stay unset.
            decimal? paidInFull = null;
            decimal? returnedInFull = null;
            return new PurchaseListItem(id, number, supplier, date, type, status, grandTotal,
                paid, returnAmount, createdAt, createdBy, paidBy, branch, replaces, replacedBy, partyId, units,
                currency, exchangeRate, foreignTotal, foreignPaid, paidInFull, returnedInFull);
        }).ToList();

        return new PagedResult<PurchaseListItem>(items, total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>
    /// Only lines with a positive Qty + FreeQty are read, so each group's divisor is positive. For
    /// example, lines (Qty 2, Free 1, QtyBase 36) and (Qty 1, Free 0, QtyBase 12) for one product
    /// and unit give 48 / 4 = 12.
    /// </summary>
    private async Task<Dictionary<(Guid, Guid), decimal>> BaseFactorsAsync(Guid purchaseId, CancellationToken ct)
    {
        var lines = await _db.PurchaseLines.AsNoTracking()
            .Where(l => l.PurchaseId == purchaseId && l.Qty + l.FreeQty > 0)
            .Select(l => new { l.ProductId, l.UnitId, l.Qty, l.FreeQty, l.QtyBase })
            .ToListAsync(ct);

        return lines
            .GroupBy(l => (l.ProductId, l.UnitId))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.QtyBase) / g.Sum(x => x.Qty + x.FreeQty));
    }

    /// <summary>
    /// Each listed purchase's bought quantity, summed per unit symbol (paid and free together).
    /// </summary>
    private async Task<Dictionary<Guid, List<UnitQty>>> LoadPurchaseQtyAsync(IEnumerable<Guid> purchaseIds, CancellationToken ct)
    {
        // The ids are materialized once so the Contains filter can be translated against a fixed
        // list.
        var ids = purchaseIds.ToList();
        // Quantities are summed in the database, one row per purchase and unit, with free quantity
        // included.
        var lines = await _db.PurchaseLines.AsNoTracking()
            .Where(l => ids.Contains(l.PurchaseId))
            .GroupBy(l => new { l.PurchaseId, l.UnitId })
            .Select(g => new { g.Key.PurchaseId, g.Key.UnitId, Qty = g.Sum(x => x.Qty + x.FreeQty) })
            .ToListAsync(ct);
        // A unit with no known symbol gets an empty string as its symbol.
        var symbols = await UnitSymbolLookup.LoadAsync(_db, lines.Select(l => l.UnitId), ct);
        return lines.GroupBy(l => l.PurchaseId).ToDictionary(g => g.Key,
            g => g.Select(l => new UnitQty(symbols.GetValueOrDefault(l.UnitId, ""), l.Qty)).ToList());
    }
}
