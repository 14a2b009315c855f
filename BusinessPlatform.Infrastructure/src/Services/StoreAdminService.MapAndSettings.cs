/*
 * Supplies the helpers behind the storefront admin service: counting orders per status, turning an
 * order entity into its DTO, choosing a unique public slug for a business, and reading and writing
 * "public." and "store." key/value settings. MapAsync runs the separate lookups for party name,
 * invoice number and carton-unit symbols, then passes them to the static Map. SetAsync only adds
 * or changes tracked rows and nothing here saves, so changes persist only when the caller saves
 * the context. Clip normalises free-text input to a trimmed, length-capped string or null.
 */
using System.Text;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Owner-side storefront admin — settings + the order queue. Tenant
/// queries are scoped by the AppDbContext query filter implicitly except the slug-uniqueness
/// check, which runs over IgnoreQueryFilters.</summary>
public sealed partial class StoreAdminService : IStoreAdminService
{
    /// <summary>
    /// Compared case-insensitively; FreeSlugAsync swaps a base slug found here for the id-derived
    /// fallback.
    /// </summary>
    private static readonly HashSet<string> ReservedSlugs = new(StringComparer.OrdinalIgnoreCase)
    {
        "admin", "api", "app", "www", "shop", "store", "s", "i", "v", "check", "login", "signup",
        "register", "dashboard", "settings", "pricing", "about", "terms", "privacy", "help",
        "support", "cytanex", "public"
    };

    public async Task<StorefrontOrderCounts> OrderCountsAsync(CancellationToken ct)
    {
        // Grouping runs in the database, so one query returns a count for each status that has
        // orders.
        var rows = await _db.StorefrontOrders.AsNoTracking()
            .GroupBy(o => o.Status).Select(g => new { g.Key, Count = g.Count() }).ToListAsync(ct);
        // Statuses with no orders produce no group, so they read as zero.
        int Of(StorefrontOrderStatus s) => rows.FirstOrDefault(r => r.Key == s)?.Count ?? 0;
        return new StorefrontOrderCounts(Of(StorefrontOrderStatus.New), Of(StorefrontOrderStatus.Confirmed),
            Of(StorefrontOrderStatus.Processing), Of(StorefrontOrderStatus.OutForDelivery),
            Of(StorefrontOrderStatus.Completed), Of(StorefrontOrderStatus.Cancelled));
    }

    private async Task<StorefrontOrderDto> MapAsync(StorefrontOrder o, CancellationToken ct)
    {
        // A missing party gives an empty name rather than null.
        var name = await _db.PartiesForDocuments.AsNoTracking().Where(p => p.Id == o.PartyId).Select(p => p.Name).FirstOrDefaultAsync(ct) ?? "";
        // The invoice number is queried only when the order is linked to an invoice.
        string? invoiceNumber = o.SalesInvoiceId is { } iid
            ? await _db.SalesInvoices.AsNoTracking().Where(i => i.Id == iid).Select(i => i.Number).FirstOrDefaultAsync(ct) : null;
        var secondarySymbols = await SecondaryUnitSymbolsAsync(o, ct);
        return Map(o, name, invoiceNumber, secondarySymbols);
    }

    /// <summary>Resolve the carton-unit symbol for each line that was ordered in cartons, in one round-trip each way.</summary>
    private async Task<IReadOnlyDictionary<Guid, string>?> SecondaryUnitSymbolsAsync(StorefrontOrder o, CancellationToken ct)
    {
        // productId → secondary (carton) unit FK, for just this order's lines.
        var productIds = o.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Returning null here makes Map leave every line's secondary symbol null.
        if (productIds.Count == 0) return null;
        var products = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id)).Select(p => new { p.Id, p.SecondaryUnitId }).ToListAsync(ct);
        var unitIds = products.Where(p => p.SecondaryUnitId is not null).Select(p => p.SecondaryUnitId!.Value).Distinct().ToList();
        if (unitIds.Count == 0) return null;
        var symbols = await _db.Units.AsNoTracking().Where(u => unitIds.Contains(u.Id))
            .Select(u => new { u.Id, u.Symbol }).ToDictionaryAsync(x => x.Id, x => x.Symbol, ct);

        // Products whose unit id has no matching unit row are left out, so the lookup in Map gives
        // null for them.
        return products.Where(p => p.SecondaryUnitId is not null && symbols.ContainsKey(p.SecondaryUnitId.Value))
            .ToDictionary(p => p.Id, p => symbols[p.SecondaryUnitId!.Value]);
    }

    /// <summary>
    /// Lines are sorted by product name, and a carton symbol is attached only to lines that carry a
    /// SecondaryQty.
    /// </summary>
    private static StorefrontOrderDto Map(StorefrontOrder o, string partyName, string? invoiceNumber, IReadOnlyDictionary<Guid, string>? secondarySymbols = null) =>
        new(o.Id, o.Number, o.PartyId, partyName, o.Phone, o.Date, o.Status, o.Total, o.Note,
            o.QuotationId, o.CreatedAtUtc,
            o.Lines.OrderBy(l => l.ProductName).Select(l => new StorefrontOrderLineDto(l.ProductId, l.ProductName, l.Qty, l.Rate, l.LineTotal, l.VariantId, l.VariantName, l.UnitSymbol, l.SecondaryQty, l.SecondaryRate, l.SecondaryQty is not null ? secondarySymbols?.GetValueOrDefault(l.ProductId) : null)).ToList(),
            o.SubTotal, o.DeliveryCharge, o.DiscountAmount, o.CouponCode, o.CouponDiscount, o.DeliveryAddress, o.OtherCharge, o.OtherChargeLabel, o.TaxRate, o.TaxAmount, o.UseRewardPoints,
            o.SalesInvoiceId, invoiceNumber, o.StatusChangedAtUtc);

    /// <summary>A short URL-safe address derived from the shop name, kept unique (suffix on clash),
    /// falling back to a slice of the id when the name yields nothing usable.</summary>
    private async Task<string> FreeSlugAsync(string name, Guid businessId, CancellationToken ct)
    {
        var sb = new StringBuilder();
        foreach (var ch in name.ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(ch)) sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var baseSlug = sb.ToString().Trim('-');
        // Cut to 40 characters, then trimmed again in case the cut ends on a dash.
        if (baseSlug.Length > 40) baseSlug = baseSlug[..40].Trim('-');
        // The fallback is "shop-" plus six lowercase hex characters from the last three bytes of
        // the id.
        if (baseSlug.Length < 3 || ReservedSlugs.Contains(baseSlug))
            baseSlug = "shop-" + Convert.ToHexString(businessId.ToByteArray()[^3..]).ToLowerInvariant();

        var candidate = baseSlug;
        // Checks every tenant but skips this business's own row, so re-saving keeps its slug; on a
        // clash it tries "bakery-2", then "bakery-3", and so on, with one query per probe.
        for (var n = 2; await _db.Businesses.IgnoreQueryFilters().AnyAsync(b => b.PublicSlug == candidate && b.Id != businessId, ct); n++)
            candidate = $"{baseSlug}-{n}";
        return candidate;
    }

    /// <summary>
    /// Reads only the storefront-related keys, untracked, into a key-to-value dictionary.
    /// </summary>
    private Task<Dictionary<string, string>> Bag(CancellationToken ct) =>
        _db.BusinessSettings.AsNoTracking().Where(s => s.Key.StartsWith("public.") || s.Key.StartsWith("store.")).ToDictionaryAsync(s => s.Key, s => s.Value, ct);

    /// <summary>
    /// Accepts exactly "#" followed by six hex digits in either case, such as "#1a2B3c";
    /// three-digit shorthand and colour names fail.
    /// </summary>
    private static bool IsValidColor(string? value) =>
        value is not null && value.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);

    /// <summary>
    /// Booleans are stored as the lowercase strings "true" and "false".
    /// </summary>
    private async Task SetAsync(string key, bool value, CancellationToken ct) => await SetAsync(key, value ? "true" : "false", ct);

    private async Task SetAsync(string key, string value, CancellationToken ct)
    {
        // A tracked query, so assigning Value on an existing row is picked up when the context is
        // saved.
        var row = await _db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (row is null) _db.BusinessSettings.Add(new BusinessSetting { Key = key, Value = value });
        else row.Value = value;
    }

    internal static string? Clip(string? v, int max)
    {
        // Null, empty or whitespace-only input gives null; otherwise the input is trimmed and cut
        // to max characters, so "  hello  " with max 3 becomes "hel".
        if (string.IsNullOrWhiteSpace(v)) return null;
        var trimmed = v.Trim();
        return trimmed.Length <= max ? trimmed : trimmed.Substring(0, max);
    }
}
