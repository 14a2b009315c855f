/*
 * Answers a typed query with up to three lists: recent transactions, matching parties and matching
 * products with stock on hand, plus a total count of product matches. The query is trimmed and
 * then checked for length. Access is read once per call, and the branch and van it yields filter
 * every later query. Matching parties are loaded first, and their ids let transactions be found by
 * counterparty as well as by document number. Party names for the transaction rows come from that
 * same party list, with a direct lookup for any ids it lacks.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Search;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Global search over transactions, parties and items. Branch-filtered;
/// van sellers see only their own van's activity.
/// </summary>
public sealed class SearchService(AppDbContext db, IBranchAccess branchAccess) : ISearchService
{
    /// <summary>
    /// TxnTake caps each document query and also the merged transaction list; PartyTake caps the
    /// returned parties; ItemTake caps product hits.
    /// </summary>
    private const int TxnTake = 10;
    private const int PartyTake = 8;
    private const int ItemTake = 60;
    /// <summary>
    /// More parties are probed than returned, so that transactions can match on a wider set of
    /// counterparties than the party list shows.
    /// </summary>
    private const int PartyIdProbe = 25;

    public async Task<GlobalSearchResult> SearchAsync(
        string query, SearchSections sections, CancellationToken ct)
    {
        // A null query becomes empty, so the length check below also covers null. For example, " a
        // " trims to "a", whose length is 1, so the call returns empty lists with an item total of
        // 0.
        var q = (query ?? string.Empty).Trim();
        if (q.Length < 2)
            return new GlobalSearchResult([], [], [], 0);

        // The escaped query is wrapped in % so ILike matches it anywhere in a number or name,
        // without regard to case.
        var like = "%" + SearchTerms.EscapeLike(q) + "%";
        // This is computed before the van override below. For a van seller who asks only for
        // purchases, parties are still probed, but no transaction query runs.
        var needTxn = sections.Sales || sections.Purchases || sections.Payments || sections.Cashbook;

        var access = await branchAccess.GetAsync(ct);
        var branch = access.FilterBranchId;
        var van = access.Van;
        var isVan = van != null;
        // Guid.Empty is only a placeholder for non-van users; each predicate that uses these
        // values starts with !isVan and short-circuits for them.
        var vanWh = van?.WarehouseId ?? Guid.Empty;
        var vanBag = van?.CashAccountId ?? Guid.Empty;
        // Van sellers see neither purchases nor the cash book.
        if (isVan)
            sections = sections with { Purchases = false, Cashbook = false };

        // System walk-in parties are left out of both the party hits and the id probe. A van
        // seller's set is narrowed further by VanScope.
        IQueryable<Party> visibleParties = db.Parties.AsNoTracking().Where(p => !p.IsSystemWalkIn);
        if (van != null) visibleParties = VanScope.Parties(visibleParties, db, van);

        // Parties matching the query; their ids also pull in their documents below.
        var matchedParties = (needTxn || sections.Parties)
            ? await SearchFilters.Parties(visibleParties, q)
                .OrderBy(p => p.Name).Take(PartyIdProbe)
                .Select(p => new { p.Id, p.Name, p.Phone, p.Kind, p.Balance })
                .ToListAsync(ct)
            : [];
        // These ids feed the Contains checks below, so a document matches when its number fits the
        // query or its party is among the probed ones.
        var partyIds = matchedParties.Select(p => p.Id).ToList();

        // ---- transaction rows ----
        var src = new List<Src>();
        // Each source is queried on its own and trimmed to TxnTake before the merge, so no single
        // source can crowd the others out at the database.
        if (needTxn)
        {
            if (sections.Sales)
            {
                // Sales documents are limited to the branch filter (none when FilterBranchId is
                // null) and, for van sellers, to the van's warehouse.
                src.AddRange(await db.SalesInvoices.AsNoTracking()
                    .Where(i => branch == null || i.BranchId == branch)
                    .Where(i => !isVan || i.WarehouseId == vanWh)
                    .Where(i => i.Status != DocumentStatus.Cancelled
                             && (EF.Functions.ILike(i.Number, like)
                                 || partyIds.Contains(i.PartyId)))
                    .OrderByDescending(i => i.Date).ThenByDescending(i => i.CreatedAtUtc).Take(TxnTake)
                    .Select(i => new Src(i.Id, "sales", i.Date, i.Number, i.PartyId,
                        i.GrandTotal, i.Status, i.CreatedAtUtc, null))
                    .ToListAsync(ct));
                // Returns follow the same rules as invoices; only the DocKind label differs.
                src.AddRange(await db.SalesReturns.AsNoTracking()
                    .Where(live => live.Status != DocumentStatus.Cancelled)
                    .Where(i => branch == null || i.BranchId == branch)
                    .Where(i => !isVan || i.WarehouseId == vanWh)
                    .Where(r => r.Status != DocumentStatus.Cancelled
                             && (EF.Functions.ILike(r.Number, like)
                                 || partyIds.Contains(r.PartyId)))
                    .OrderByDescending(r => r.Date).ThenByDescending(r => r.CreatedAtUtc).Take(TxnTake)
                    .Select(r => new Src(r.Id, "salesReturn", r.Date, r.Number, r.PartyId,
                        r.GrandTotal, r.Status, r.CreatedAtUtc, null))
                    .ToListAsync(ct));
                src.AddRange(await db.Quotations.AsNoTracking()
                    .Where(i => branch == null || i.BranchId == branch)
                    .Where(i => !isVan || i.WarehouseId == vanWh)
                    .Where(q => q.Status != DocumentStatus.Cancelled
                             && (EF.Functions.ILike(q.Number, like)
                                 || partyIds.Contains(q.PartyId)))
                    .OrderByDescending(q => q.Date).ThenByDescending(q => q.CreatedAtUtc).Take(TxnTake)
                    .Select(q => new Src(q.Id, "quotation", q.Date, q.Number, q.PartyId,
                        q.GrandTotal, q.Status, q.CreatedAtUtc, null))
                    .ToListAsync(ct));
            }
            if (sections.Purchases)
            {
                // Purchases have no warehouse filter, because van sellers never reach this block.
                src.AddRange(await db.Purchases.AsNoTracking()
                    .Where(i => branch == null || i.BranchId == branch)
                    .Where(b => b.Status != DocumentStatus.Cancelled
                             && (EF.Functions.ILike(b.Number, like)
                                 || partyIds.Contains(b.PartyId)))
                    .OrderByDescending(b => b.Date).ThenByDescending(b => b.CreatedAtUtc).Take(TxnTake)
                    .Select(b => new Src(b.Id, "purchase", b.Date, b.Number, b.PartyId,
                        b.GrandTotal, b.Status, b.CreatedAtUtc, null))
                    .ToListAsync(ct));
                src.AddRange(await db.PurchaseReturns.AsNoTracking()
                    .Where(live => live.Status != DocumentStatus.Cancelled)
                    .Where(i => branch == null || i.BranchId == branch)
                    .Where(r => r.Status != DocumentStatus.Cancelled
                             && (EF.Functions.ILike(r.Number, like)
                                 || partyIds.Contains(r.PartyId)))
                    .OrderByDescending(r => r.Date).ThenByDescending(r => r.CreatedAtUtc).Take(TxnTake)
                    .Select(r => new Src(r.Id, "purchaseReturn", r.Date, r.Number, r.PartyId,
                        r.GrandTotal, r.Status, r.CreatedAtUtc, null))
                    .ToListAsync(ct));
            }
            // A van seller sees only payments through the van's cash account. Payments without a
            // party can still match on their number.
            if (sections.Payments)
                src.AddRange(await db.Payments.AsNoTracking()
                    .Where(i => branch == null || i.BranchId == branch)
                    .Where(i => !isVan || i.FinancialAccountId == vanBag)
                    .Where(p => p.Status != DocumentStatus.Cancelled
                             && (EF.Functions.ILike(p.Number, like)
                                 || (p.PartyId != null && partyIds.Contains(p.PartyId.Value))))
                    .OrderByDescending(p => p.Date).ThenByDescending(p => p.CreatedAtUtc).Take(TxnTake)
                    .Select(p => new Src(p.Id,
                        p.Direction == PaymentDirection.In ? "paymentIn" : "paymentOut",
                        p.Date, p.Number, p.PartyId, p.Amount, p.Status, p.CreatedAtUtc, null))
                    .ToListAsync(ct));
            // The join to categories lets an entry match on its category name and carries that
            // name for display.
            if (sections.Cashbook)
                src.AddRange(await db.CashbookEntries.AsNoTracking()
                    .Where(i => branch == null || i.BranchId == branch)
                    .Join(db.CashbookCategories.AsNoTracking(),
                        e => e.CategoryId, c => c.Id, (e, c) => new { e, c })
                    .Where(h => h.e.Status != DocumentStatus.Cancelled
                             && (EF.Functions.ILike(h.e.Number, like)
                                 || EF.Functions.ILike(h.c.Name, like)
                                 || (h.e.PartyId != null && partyIds.Contains(h.e.PartyId.Value))))
                    .OrderByDescending(h => h.e.Date).ThenByDescending(h => h.e.CreatedAtUtc).Take(TxnTake)
                    .Select(h => new Src(h.e.Id,
                        h.e.Kind == CashbookKind.Income ? "income" : "expense",
                        h.e.Date, h.e.Number, h.e.PartyId, h.e.Amount, h.e.Status, h.e.CreatedAtUtc,
                        h.c.Name))
                    .ToListAsync(ct));
        }

        // With every section on there can be up to 70 rows from seven sources. Only the 10 newest
        // by date, then by creation time, survive.
        var rows = src.OrderByDescending(e => e.Date).ThenByDescending(e => e.CreatedAtUtc)
            .Take(TxnTake).ToList();

        // Party names for the rows; parties outside the matched set are
        // looked up directly.
        var nameIds = rows.Where(e => e.PartyId != null).Select(e => e.PartyId!.Value).Distinct().ToList();
        // Names already in the probed party list are reused, to save a query.
        var names = matchedParties.Where(p => nameIds.Contains(p.Id))
            .ToDictionary(p => p.Id, p => p.Name);
        var missing = nameIds.Where(id => !names.ContainsKey(id)).ToList();
        if (missing.Count > 0)
        {
            // Query filters are dropped, but the current business is kept explicitly. This
            // resolves names for parties outside the probed set, such as walk-in parties or those
            // matched only by document number.
            var ctx = db.Parties.AsNoTracking().IgnoreQueryFilters()
                .Where(p => p.BusinessId == db.CurrentBusinessId && missing.Contains(p.Id));
            foreach (var raw in await ctx.Select(p => new { p.Id, p.Name })
                                         .ToDictionaryAsync(p => p.Id, p => p.Name, ct))
                names[raw.Key] = raw.Value;
        }

        var txns = rows.Select(e =>
        {
            // The label is the party name when it is known, otherwise the category name (set only
            // on cashbook rows), otherwise a dash.
            var n = e.PartyId != null && names.TryGetValue(e.PartyId.Value, out var name) ? name : e.Category ?? "—";
            // Status is sent as the enum member's name.
            return new SearchTxnHit(e.Id, e.DocKind, e.Date, e.Number, n, e.Amount, e.Status.ToString());
        }).ToList();

        // The parties come from the same name-ordered probe, cut down to PartyTake.
        var parties = sections.Parties
            ? matchedParties.Take(PartyTake).Select(p => new SearchPartyHit(p.Id, p.Name, p.Phone, p.Kind, p.Balance)).ToList()
            : [];

        var items = new List<SearchItemHit>();
        // This stays 0 when items are not requested.
        var itemsTotal = 0;
        if (sections.Items)
        {
            // total counts all matches found by ProductsAsync, while the page below keeps at most
            // ItemTake of them, ordered by ByRelevance.
            var (prods, total, _) = await SearchFilters.ProductsAsync(
                db.Products.AsNoTracking().Where(p => p.IsActive), db, q, ct);
            itemsTotal = total;
            var pageHits = await SearchFilters.ByRelevance(prods, q).Take(ItemTake)
                .Select(p => new { p.Id, p.Name, p.Sku, p.SalePrice, p.ImageUrl, p.IsService })
                .ToListAsync(ct);

            // Stock on hand for the hits, summed over the user's visible
            // stores (van sellers: only their own van).
            var hitIds = pageHits.Select(h => h.Id).ToList();
            Dictionary<Guid, decimal> qty;
            // With no hits, the stock query is skipped.
            if (hitIds.Count == 0)
                qty = new Dictionary<Guid, decimal>();
            else
            {
                // A van seller counts only the van's own warehouse. Other users get
                // WarehouseRules.Scope for the branch.
                var stores = isVan
                    ? db.Warehouses.AsNoTracking().Where(w => w.Id == vanWh).Select(w => w.Id)
                    : WarehouseRules.Scope(db, branch);
                // A null scope applies no warehouse restriction, so balances from all warehouses
                // are summed.
                var balances = stores == null
                    ? db.StockBalances.AsNoTracking()
                    : db.StockBalances.AsNoTracking().Where(s => stores.Contains(s.WarehouseId));
                // QtyBase is summed per product across the chosen warehouses.
                qty = await balances
                    .Where(s => hitIds.Contains(s.ProductId))
                    .GroupBy(s => s.ProductId)
                    .Select(g => new { g.Key, Qty = g.Sum(x => x.QtyBase) })
                    .ToDictionaryAsync(g => g.Key, g => g.Qty, ct);
            }

            // A product with no balance rows does not appear in qty, so GetValueOrDefault reports
            // 0 for it.
            items = pageHits.Select(h => new SearchItemHit(h.Id, h.Name, h.Sku, h.SalePrice,
                qty.GetValueOrDefault(h.Id), h.ImageUrl, h.IsService)).ToList();
        }

        return new GlobalSearchResult(txns, parties, items, itemsTotal);
    }

    /// <summary>
    /// This is one row shape shared by every document source, so they can be merged and sorted
    /// together. Category is filled only for cashbook entries.
    /// </summary>
    private sealed record Src(Guid Id, string DocKind, DateOnly Date, string Number,
        Guid? PartyId, decimal Amount, DocumentStatus Status, DateTimeOffset CreatedAtUtc,
        string? Category);
}
