using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class StoreAdminService : IStoreAdminService
{
    public async Task<PublicLinksSettingsDto> GetLinksSettingsAsync(CancellationToken ct)
    {
        // Null when no business row matches the current id; every business field then comes back
        // null rather than throwing.
        var biz = await _db.Businesses.AsNoTracking()
            .Where(b => b.Id == _db.CurrentBusinessId)
            .Select(b => new { b.PublicSlug, b.District, b.Thana, b.Area, b.AddressLine })
            .FirstOrDefaultAsync(ct);

        var bag = await Bag(ct);
        string? Str(string key) => bag.GetValueOrDefault(key);
        // Counts only products that are both shown in the store and active, independent of the
        // settings bag.
        var productCount = await _db.Products.AsNoTracking()
            .CountAsync(p => p.ShowInStore && p.IsActive, ct);
        // These three come back only when recognised; an unknown font, card style or malformed
        // colour becomes null.
        string? font = Str("store.themeFont"), card = Str("store.cardStyle"), brand = Str("store.brandColor");
        return new PublicLinksSettingsDto(biz?.PublicSlug, B(bag, "public.dueCheck"), B(bag, "public.warrantyCheck"),
            B(bag, "store.enabled"), B(bag, "store.ordering"),
            Str("store.headline"), productCount, Str("store.heroImage"), Str("store.heroTitle"),
            // Only echo a recognised value — a hand-edited bag must never feed CSS back out.
            font is not null && PublicService.Keys.ThemeFonts.Contains(font) ? font.ToLowerInvariant() : null,
            card is not null && PublicService.Keys.CardStyles.Contains(card) ? card.ToLowerInvariant() : null,
            IsValidColor(brand) ? brand!.ToLowerInvariant() : null,
            B(bag, "store.discoverable"),
            biz?.District, biz?.Thana, biz?.Area, biz?.AddressLine);
    }

    /// <summary>
    /// Rate of the active tax code on each product of the order, keyed by
    /// product id. Products without an active tax code are left out.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, decimal>?> DiscountMapAsync(StorefrontOrder o, CancellationToken ct)
    {
        // Distinct keeps the IN list free of repeats when the same product appears on several
        // lines.
        var productIds = o.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Products with a null TaxCodeId never match the inner join, so they are absent from the
        // map rather than present with a zero rate.
        var rows = await _db.Products.AsNoTracking()
            .Join(_db.TaxCodes.AsNoTracking(), p => p.TaxCodeId, t => (Guid?)t.Id, (p, t) => new { p, t })
            .Where(x => productIds.Contains(x.p.Id) && x.t.IsActive)
            .Select(x => new { x.p.Id, x.t.Rate })
            .ToDictionaryAsync(x => x.Id, x => x.Rate, ct);
        return rows;
    }

    public async Task<StorefrontOrderCounts> OrderCountsAsync(CancellationToken ct)
    {
        // One grouped count per status; a status with no rows counts as zero.
        var rows = await _db.StorefrontOrders.AsNoTracking()
            .GroupBy(o => o.Status)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToListAsync(ct);
        // Linear search over at most one row per status value, so the list stays small.
        int For(StorefrontOrderStatus s) =>
            rows.FirstOrDefault(x => x.Key == s)?.Count ?? 0;
        return new StorefrontOrderCounts(
            For(StorefrontOrderStatus.Pending), For(StorefrontOrderStatus.Confirmed),
            For(StorefrontOrderStatus.Delivered), For(StorefrontOrderStatus.Cancelled),
            For(StorefrontOrderStatus.Rejected), For(StorefrontOrderStatus.Expired));
    }

    public async Task<PagedResult<StorefrontOrderDto>> ListOrdersAsync(
        StorefrontOrderStatus? status, int page, int pageSize, CancellationToken ct)
    {
        // Tenant filter rides the query: orders and their lines carry
        // BusinessId, same as every other business-owned table.
        var q = _db.StorefrontOrders.AsQueryable();
        if (status is not null) q = q.Where(o => o.Status == status);
        // Total is counted with the same status filter before paging, so it reflects all matching
        // orders, not just this page.
        var total = await q.CountAsync(ct);
        // Newest first; page is 1-based, so page 1 with pageSize 20 skips 0 and takes 20, and page
        // 3 skips 40.
        var rows = await q.OrderByDescending(o => o.CreatedAt)
            .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);      // bearclaw:allow-unbounded — page-bounded
        // Customer codes from one indexed batch, not a lookup per order.
        var k = rows.Select(r => r.CustomerId).ToList();
        // Customers missing from the batch show as "?" rather than failing the whole page.
        var codes = await _db.Customers.AsNoTracking()
            .Where(c => k.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Code, ct);
        return PagedResult<StorefrontOrderDto>.Create(
            rows.Select(o => new StorefrontOrderDto(
                o.Id, codes.GetValueOrDefault(o.CustomerId, "?"),
                o.Status, o.FulfilmentMethod, o.Subtotal, o.DiscountTotal, o.Total,
                o.Note, o.RejectionReason, o.CreatedAt, o.ResolvedAt, o.ResolvedByName,
                o.SaleId, o.DeliveryStatus, o.DeliveredAt,
                // Compared in UTC — ExpiryUtc was stamped then; a local read of it is an error.
                o.Status == StorefrontOrderStatus.Pending && o.ExpiryUtc <= DateTime.UtcNow)).ToList(),
            total, page, pageSize);
    }

    public async Task<Result<StorefrontOrderContext>> GetOrderContextAsync(Guid orderId, CancellationToken ct)
    {
        // Lines are read from the order without an explicit Include, so this relies on how the
        // entity maps them.
        var o = await _db.StorefrontOrders.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == orderId, ct);
        if (o is null) return Result<StorefrontOrderContext>.NotFound("Order not found.");

        // The result is keyed by product id; a product missing from it reads as a zero rate
        // through GetValueOrDefault below.
        var discounts = await DiscountMapAsync(o, ct);
        return Result<StorefrontOrderContext>.Ok(new StorefrontOrderContext(
            o.Id, o.ViewToken, o.CustomerId, o.Subtotal, o.DiscountTotal, o.Total,
            o.Lines.Select(l => new PublicCheckoutLine(l.ProductId, l.Quantity, l.UnitPrice,
                ItemDiscount: discounts == null ? 0m : QuantityMath.CappedDiscountValue(
                    discounts.GetValueOrDefault(l.ProductId), l.UnitPrice, l.Quantity))).ToList()));
    }
}
