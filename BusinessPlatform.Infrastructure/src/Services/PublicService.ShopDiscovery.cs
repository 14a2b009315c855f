using System.Globalization;
using System.Text.Json;
using BusinessPlatform.Application.Billing;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PublicService : IPublicService
{
    /// <summary>
    /// Settings keys readable through the public surface. Deliberately
    /// allow-listed (not a generic settings-read endpoint).
    /// </summary>
    public static class Keys
    {
        public const string DueCheck = "public.dueCheck";
        public const string WarrantyCheck = "public.warrantyCheck";

        public const string StoreEnabled = "store.enabled"; // on | off
        public const string StoreOrdering = "store.ordering";
        public const string StoreHeadline = "store.headline";
        public const string StoreHeroImage = "store.heroImage";
        public const string StoreHeroTitle = "store.heroTitle";
        /// <summary>Page typography preset: "modern" | "classic" | "rounded".</summary>
        public const string StoreThemeFont = "store.themeFont";
        /// <summary>Product card layout: "comfort" | "compact".</summary>
        public const string StoreCardStyle = "store.cardStyle";
        public const string StoreBrandColor = "store.brandColor";
        /// <summary>
        /// This list is the allow-list of keys readable through the public surface. It includes
        /// "print.brandColor", which has no constant here. A new public key must be added here as
        /// well as declared.
        /// </summary>
        public static readonly string[] All = ["public.dueCheck", "public.warrantyCheck",
            StoreEnabled, StoreOrdering, StoreHeadline, StoreHeroImage,
            StoreHeroTitle, StoreThemeFont, StoreCardStyle, StoreBrandColor,
            StoreDiscoverable, "print.brandColor"];
        /// <summary>
        /// Whether this shop appears in the public discovery list. Only "on"
        /// makes a shop listed.
        /// </summary>
        public const string StoreDiscoverable = "store.discoverable";

        /// <summary>
        /// These sets are case-insensitive, so "Modern" is accepted as a theme font and "COMPACT"
        /// as a card style.
        /// </summary>
        public static readonly HashSet<string> ThemeFonts = new(StringComparer.OrdinalIgnoreCase)
        { "modern", "classic", "rounded" };
        public static readonly HashSet<string> CardStyles = new(StringComparer.OrdinalIgnoreCase)
        { "comfort", "compact" };
    }

    /// <summary>
    /// Lists tenants that (a) are enabled, (b) store.discoverable = on,
    /// (c) store.enabled = on, (d) have ≥1 active product, restricted by
    /// area, district and thana when given.
    /// </summary>
    public async Task<IReadOnlyList<PublicShopSummary>> ListShopsAsync(
        int take, string? area, string? district, string? thana, CancellationToken ct)
    {
        // The discoverable and enabled flags must both be on (stored as "true") for a shop to be listed. This is the
        // one read that crosses tenants, so the tenant filter is lifted and every business is checked by hand.
        var listed = await _db.BusinessSettings.IgnoreQueryFilters().AsNoTracking()
            .Where(s => (s.Key == Keys.StoreDiscoverable || s.Key == Keys.StoreEnabled) && s.Value.ToLower() == "true")
            .GroupBy(s => s.BusinessId)
            .Where(g => g.Select(s => s.Key).Distinct().Count() == 2)
            .Select(g => g.Key)
            .ToListAsync(ct);
        var tenants = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => listed.Contains(b.Id) && b.IsActive && !b.IsDeleted && b.PublicSlug != null)
            .Select(b => new { CompanyId = b.Id, Shop = b.Name, Slug = b.PublicSlug, Logo = b.LogoUrl, b.City, b.District, b.Thana, b.Area })
            .ToListAsync(ct);
        // Returning early skips the product and settings queries when no tenant qualifies.
        if (tenants.Count == 0) return [];
        var ids = tenants.Select(t => t.CompanyId).ToList();

        // Product count is the cheap signal that a shop is real, not abandoned.
        var counts = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => ids.Contains(p.BusinessId) && !p.IsDeleted && p.IsActive && p.ShowInStore)
            .GroupBy(p => p.BusinessId)
            .Select(g => new { g.Key, N = g.Count() })
            .ToListAsync(ct);
        // Tenants with no active products have no entry in this dictionary. GetValueOrDefault then
        // yields 0, so they are filtered out.
        var countBy = counts.ToDictionary(x => x.Key, x => x.N);

        string[] shown = [Keys.StoreHeadline, Keys.StoreHeroImage, Keys.StoreBrandColor, Keys.StoreOrdering];
        var bags = (await _db.BusinessSettings.IgnoreQueryFilters().AsNoTracking()
                .Where(s => ids.Contains(s.BusinessId) && shown.Contains(s.Key))
                .Select(s => new { s.BusinessId, s.Key, s.Value })
                .ToListAsync(ct))
            .GroupBy(s => s.BusinessId)
            .ToDictionary(g => g.Key, g => g.ToDictionary(s => s.Key, s => s.Value));

        // Tenants with no active products are dropped before the area filters and before Take.
        // This means take caps the filtered result.
        var list = tenants
            .Where(t => countBy.GetValueOrDefault(t.CompanyId) > 0)
            .Select(t =>
            {
                var bag = bags.GetValueOrDefault(t.CompanyId) ?? new Dictionary<string, string>();
                // The score is simply the active product count. Shops with more products rank
                // first, and ties are broken by shop name ignoring case.
                decimal score = countBy[t.CompanyId];
                return new
                {
                    t.CompanyId,
                    Area = string.IsNullOrWhiteSpace(t.Area) ? null : t.Area.Trim(),
                    City = CanonicalPlace(t.City),
                    District = CanonicalPlace(t.District),
                    Thana = CanonicalPlace(t.Thana),
                    t.Shop, t.Slug, t.Logo,
                    Headline = FirstNonBlank(bag.GetValueOrDefault(Keys.StoreHeadline)),
                    Hero = bag.GetValueOrDefault(Keys.StoreHeroImage),
                    Brand = bag.GetValueOrDefault(Keys.StoreBrandColor),
                    Ordering = bag.TryGetValue(Keys.StoreOrdering, out var o) && bool.TryParse(o, out var on) && on,
                    Score = score,
                };
            })
            .Where(x => area is null || string.Equals(x.Area, area, StringComparison.OrdinalIgnoreCase))
            .Where(x => district is null || string.Equals(x.District, CanonicalPlace(district), StringComparison.OrdinalIgnoreCase))
            .Where(x => thana is null || string.Equals(x.Thana, CanonicalPlace(thana), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Shop, StringComparer.OrdinalIgnoreCase)
            .Take(take)
            .Select(x =>
                new PublicShopSummary(x.Slug!,
                    string.IsNullOrWhiteSpace(x.Shop) ? x.Slug! : x.Shop.Trim(),
                    string.IsNullOrWhiteSpace(x.Logo) ? "" : x.Logo.Trim(),
                    x.City ?? "", x.Headline ?? "",
                    x.District, x.Thana, x.Area,
                    string.IsNullOrWhiteSpace(x.Hero) ? null : x.Hero.Trim(),
                    x.Brand?.Trim() ?? "", x.Ordering, (int)x.Score))
            .ToList();
        return list;
    }

    /// <summary>
    /// Normalises a place name: known older spellings map to their current
    /// official form, anything else gets a capitalised first letter. Blank ⇒ null.
    /// </summary>
    private static string? CanonicalPlace(string? place)
    {
        // Matching is on the trimmed, lowercased form, so "  CHITTAGONG " also maps to
        // "Chattogram". For unmatched names, only the first letter is raised and the rest stays
        // lowercase, so "cox's bazar" becomes "Cox's bazar".
        var t = place?.Trim().ToLowerInvariant();
        return t switch
        {
            "jessore" => "Jashore",
            "comilla" => "Cumilla",
            "chittagong" => "Chattogram",
            "barisal" => "Barishal",
            "bogra" => "Bogura",
            "netrakona" => "Netrokona",
            _ => t is { Length: > 0 }
                ? char.ToUpperInvariant(t[0]) + t[1..]
                : null
        };
    }

    /// <summary>
    /// The first value that is non-blank after trimming and at most 40 chars
    /// long. A blank value falls through instead of winning with an empty string.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values) =>
        values.Select(v => v?.Trim())
              .FirstOrDefault(v => !string.IsNullOrEmpty(v) && v.Length <= 40);

    private static readonly HashSet<string> NotANameWords = new(StringComparer.OrdinalIgnoreCase)
        { "demo", "test", "testing", "admin", "user", "owner", "shop", "store", "handphone", "mobile", "cytanex", "na", "abc" };

    /// <summary>
    /// Derives a public given-name from a full name.
    /// Returns null when there's
    /// nothing plausible — the caller MUST omit the personalised line entirely.
    /// Guards: first word only (middle names, surnames are never echoed), a
    /// 2–20-char cap, no digits/@ (emails/codes can't become "Hi user1234"), a
    /// small non-name word block-list, and Bangla honorific stripping.
    /// </summary>
    public static string? PublicFirstName(string? fullName)
    {
        // Only the first space-separated word is considered, with surrounding dots and commas
        // trimmed, so "Rahim, Uddin" yields "Rahim". A null or blank name gives null here and is
        // rejected on the next line.
        var first = fullName?.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .FirstOrDefault()?.Trim('.', ',');
        // The 2–20 char cap is on the trimmed first word, so single letters such as initials never
        // become a greeting.
        if (string.IsNullOrEmpty(first) || first.Length is < 2 or > 20) return null;
        if (first.Contains('@') || first.Any(char.IsDigit)) return null;

        // Bangla/Muslim honorific: "MD Rahim Uddin" → "Rahim".
        if (first.Equals("md", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("mohammad", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("mohammed", StringComparison.OrdinalIgnoreCase) ||
            first.Equals("muhammad", StringComparison.OrdinalIgnoreCase) ||
            first is "মো" or "মোঃ" or "মোহাম্মদ")
        {
            // After an honorific the second word is used instead, with the same length, digit and
            // '@' checks as the first. "MD" alone gives null, and the block-list is not applied to
            // this second word.
            var second = fullName!.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                  .Skip(1).FirstOrDefault()?.Trim('.', ',');
            if (second is not { Length: >= 2 and <= 20 } ||
                second.Any(char.IsDigit) || second.Contains('@')) return null;
            return Capitalised(second);
        }

        // Block-list matching ignores case, so "Admin", "TEST" and "Shop" all give null.
        return NotANameWords.Contains(first) ? null : Capitalised(first);
    }

    /// <summary>
    /// Only an initial lowercase letter is raised, so "rahim" becomes "Rahim". Uppercase,
    /// mixed-case and non-Latin starts are kept exactly as given.
    /// </summary>
    private static string Capitalised(string s) =>
        char.IsLower(s[0]) ? char.ToUpperInvariant(s[0]) + s[1..] : s;

    /// <summary>
    /// Masks each word of a name, counted in text elements: one element stays,
    /// two become "X*", longer words keep only their first and last element
    /// ("X***Y").
    /// </summary>
    public static string MaskName(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', words.Select(w =>
        {
            // Text elements keep combining marks and surrogate pairs whole, so a Bangla conjunct
            // or an emoji is never split by the mask.
            var e = StringInfo.GetTextElementEnumerator(w);
            var elements = new List<string>();
            while (e.MoveNext()) elements.Add((string)e.Current);
            // Only the first and last elements ever show, for example "Rahim" becomes "R***m" and
            // "Al" becomes "A*". The "***" is always three stars, whatever the word's length.
            return elements.Count switch
            {
                0 => "",
                1 => elements[0],
                2 => elements[0] + "*",
                _ => elements[0] + "***" + elements[^1]
            };
        }));
    }

    private sealed record Shop(Guid Id, Guid OwnerUserId, PublicShopDto Dto);

    internal sealed record PricedLine(
        Guid ProductId,
        Guid? VariantId,
        string Name,
        string? VariantName,
        decimal Qty,
        decimal Rate,
        decimal LineTotal,
        string? UnitSymbol = null,
        bool UseSecondary = false,
        decimal Factor = 0m,
        decimal? SecondaryQty = null,
        decimal? SecondaryRate = null);
}
