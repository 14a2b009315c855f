/*
 * Serves two read-only admin listings: one product's stock movement history and the product
 * catalog. Each builds an untracked query, applies its filters, counts the filtered rows before
 * ordering and paging, then returns one page using the request's normalized page and size.
 * Movements come newest first, each with its linked order's number looked up in the query;
 * products are mapped to admin DTOs after loading.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Application.ManualPay;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hardware;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Storefront catalog + ordering + pad-only subscriptions, and the admin catalog/inventory/purchases/orders.</summary>
public sealed partial class HardwareService : IHardwareService
{
    public async Task<PagedResult<HardwareStockMovementDto>> ListMovementsAsync(Guid productId, PageRequest page, CancellationToken ct)
    {
        var q = _db.HardwareStockMovements
            .AsNoTracking()
            .Where(m => m.ProductId == productId);

        // Counted before Skip/Take, so the total covers every movement of the product and not just
        // this page.
        var total = await q.CountAsync(ct);

        var items = await q
            .OrderByDescending(m => m.CreatedAtUtc)
            .ThenByDescending(m => m.Id)
            .Skip(page.Skip)
            .Take(page.NormalizedSize)
            .Select(m => new HardwareStockMovementDto(
                m.Id,
                m.Kind,
                m.Quantity,
                m.UnitCost,
                m.StockAfter,
                m.CostAfter,
                m.OrderId,
                _db.HardwareOrders
                    .Where(o => o.Id == m.OrderId)
                    .Select(o => (long?)o.Number)
                    .FirstOrDefault(),
                m.Supplier,
                m.Note,
                m.CreatedAtUtc))
            .ToListAsync(ct);

        return new PagedResult<HardwareStockMovementDto>(items, total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<PagedResult<HardwareProductDto>> ListProductsAsync(PageRequest page, string? kind, bool? active, CancellationToken ct)
    {
        var q = _db.HardwareProducts.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(kind))
            q = q.Where(p => p.Kind == kind);

        if (active.HasValue)
        {
            var a = active.GetValueOrDefault();
            q = q.Where(p => p.IsActive == a);
        }

        // The low-stock filter keeps products with three or fewer units on hand, including zero or
        // negative counts.
        if (page.IsFilter("low"))
            q = q.Where(p => p.StockOnHand <= 3);

        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            // Each pattern adds another Where, so a product must match every term in Name, NameBn
            // or Slug; backslash is the escape character.
            foreach (var pat in SearchTerms.Patterns(page.Search))
            {
                q = q.Where(p =>
                    EF.Functions.ILike(p.Name, pat, "\\")
                    || (p.NameBn != null && EF.Functions.ILike(p.NameBn, pat, "\\"))
                    || EF.Functions.ILike(p.Slug, pat, "\\"));
            }
        }

        var total = await q.CountAsync(ct);

        // When Apply yields null, the default order of SortOrder, then Name, is used instead.
        var ordered = SortMap.For(q)
            .Add("name", p => p.Name)
            .Add("price", p => p.Price)
            .Add("stock", p => p.StockOnHand)
            .Add("kind", p => p.Kind)
            .Add("cost", p => p.CostPrice)
            .Add("margin", p => p.Price - p.CostPrice)
            .Apply(q, page.Sort)
            ?? q.OrderBy(p => p.SortOrder).ThenBy(p => p.Name);

        // Id is appended after any sort, so rows with equal keys keep a fixed order between pages.
        var items = await ordered
            .ThenBy(p => p.Id)
            .Skip(page.Skip)
            .Take(page.NormalizedSize)
            .ToListAsync(ct);

        // ToAdminDto runs in memory on the loaded entities, not in the database query.
        return new PagedResult<HardwareProductDto>(items.Select(ToAdminDto).ToList(), total, page.NormalizedPage, page.NormalizedSize);
    }
}
