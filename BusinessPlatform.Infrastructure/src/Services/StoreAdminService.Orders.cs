/*
 * Returns one page of storefront orders as DTOs, newest first, optionally filtered by status. It
 * counts the filtered set, loads the page with its lines, and then runs up to three batched
 * lookups keyed by ids from that page: customer names, invoice numbers and secondary-unit symbols.
 * A lookup is skipped when it has no ids. Each order is then passed to Map with its results.
 */
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class StoreAdminService : IStoreAdminService
{
    public async Task<PagedResult<StorefrontOrderDto>> OrdersAsync(
        StorefrontOrderStatus? status, int page, int pageSize, CancellationToken ct)
    {
        page = Math.Max(1, page);
        // Bad input is normalized rather than rejected: page 0 becomes 1, pageSize 5 becomes 10,
        // and 500 becomes 100.
        pageSize = Math.Clamp(pageSize, 10, 100);

        IQueryable<StorefrontOrder> q = _db.StorefrontOrders.AsNoTracking();
        if (status.HasValue)
        {
            StorefrontOrderStatus st = status.Value;
            q = q.Where(o => o.Status == st);
        }

        // The count is taken before paging, so total covers the whole filtered set.
        int total = await q.CountAsync(ct);
        // For page 3 of size 20, this skips 40 orders and takes 20.
        List<StorefrontOrder> orders = await q.OrderByDescending(o => o.CreatedAtUtc)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Include(o => o.Lines)
            .ToListAsync(ct);

        // Resolve customer names in one query (no navigation property to Party).
        List<Guid> partyIds = orders.Select(o => o.PartyId).Distinct().ToList();
        Dictionary<Guid, string> names = partyIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.PartiesForDocuments.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // Bill number — explicit projection query, no shadow navigation.
        List<Guid> invoiceIds = orders.Where(o => o.SalesInvoiceId.HasValue)
            .Select(o => o.SalesInvoiceId!.Value).ToList();
        Dictionary<Guid, string> invoiceNos = invoiceIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.SalesInvoices.AsNoTracking()
                .Where(i => invoiceIds.Contains(i.Id))
                .ToDictionaryAsync(i => i.Id, i => i.Number, ct);

        // Secondary-unit symbol lookup for storefront lines (joint-keyed, no shadow nav).
        List<Guid> orderProductIds = orders.SelectMany(o => o.Lines).Select(l => l.ProductId).Distinct().ToList();
        // The inner join drops products with no secondary unit, so those products get no entry
        // here.
        Dictionary<Guid, string> secSymbols = orderProductIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Products.AsNoTracking()
                .Join(_db.Units.AsNoTracking(),
                      p => p.SecondaryUnitId,
                      u => (Guid?)u.Id,
                      (p, u) => new { p, u })
                .Where(x => orderProductIds.Contains(x.p.Id))
                .Select(x => new { x.p.Id, x.u.Symbol })
                .ToDictionaryAsync(x => x.Id, x => x.Symbol, ct);

        // A party missing from the lookup shows as "—". An invoice id with no match yields null.
        var items = orders.Select(o => Map(o,
            names.GetValueOrDefault(o.PartyId, "—"),
            o.SalesInvoiceId is { } invId ? invoiceNos.GetValueOrDefault(invId) : null,
            secSymbols)).ToList();
        // Returns the normalized page and pageSize, not the caller's values.
        return new PagedResult<StorefrontOrderDto>(items, total, page, pageSize);
    }
}
