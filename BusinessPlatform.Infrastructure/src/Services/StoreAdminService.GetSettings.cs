using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class StoreAdminService : IStoreAdminService
{
    public async Task<PublicLinksSettingsDto> GetSettingsAsync(CancellationToken ct)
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

    /// <summary>A flag from the settings bag; SetAsync writes flags as "true"/"false", and a missing key reads as off.</summary>
    private static bool B(Dictionary<string, string> bag, string key) =>
        bag.TryGetValue(key, out var v) && bool.TryParse(v, out var on) && on;

    /// <summary>
    /// Rate of the active tax code on each product of the order, keyed by
    /// product id. Products without an active tax code are left out.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, decimal>?> ItemTaxRatesAsync(StorefrontOrder o, CancellationToken ct)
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
}
