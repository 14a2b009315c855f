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

public sealed partial class PublicService(
    ShopDbContext shopDb,
    ISmsProvider sms,
    IConfiguration config,
    IQrCodeService qr,
    ShopTextsService texts,
    RealtimePublisher realtime,
    BalanceNotificationService balanceNotif) : IPublicService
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
        // The discoverable and enabled flags must both be exactly "on" in the database. The
        // comparison is case-sensitive, so "On" or "ON" keeps a shop unlisted.
        var tenants = await shopDb.SetupState
            .Where(x => x.Enabled
                && x.SaleSettings.Any(s => s.Key == "store.discoverable" && s.Value == "on")
                && x.SaleSettings.Any(s => s.Key == "store.enabled" && s.Value == "on"))
            .Select(x => new
            {
                x.CompanyId,
                Shop = x.SaleSettings.Where(s => s.Key == "company.displayName").Select(s => s.Value).FirstOrDefault(),
                Slug = x.SaleSettings.Where(s => s.Key == "store.slug").Select(s => s.Value).FirstOrDefault(),
                Logo = x.SaleSettings.Where(s => s.Key == "receipt.logo").Select(s => s.Value).FirstOrDefault(),
                Theme = x.SaleSettings.Where(s => s.Key == "store.themeFont").Select(s => s.Value).FirstOrDefault(),
                Hero = x.SaleSettings.Where(s => s.Key == "store.heroImage").Select(s => s.Value).FirstOrDefault(),
            })
            .ToListAsync(ct);
        // Returning early skips the product and area queries when no tenant qualifies.
        if (tenants.Count == 0) return [];

        // Product count is the cheap signal that a shop is real, not abandoned.
        var counts = await shopDb.Products
            .Where(p => p.IsActive && tenants.Select(t => t.CompanyId).Contains(p.CompanyId))
            .GroupBy(p => p.CompanyId)
            .Select(g => new { g.Key, N = g.Count() })
            .ToListAsync(ct);
        // Tenants with no active products have no entry in this dictionary. GetValueOrDefault then
        // yields 0, so they are filtered out.
        var countBy = counts.ToDictionary(x => x.Key, x => x.N);

        // When a tenant has several areas, only the first row returned is used. No ordering is
        // applied, so which area wins is not fixed.
        var areaRows = await shopDb.Areas.Where(a => tenants.Select(t => t.CompanyId).Contains(a.CompanyId))
            .Select(a => new { a.CompanyId, a.Name })
            .ToListAsync(ct);
        var areaBy = areaRows.GroupBy(x => x.CompanyId).ToDictionary(g => g.Key, g => g.First().Name);

        // Tenants without a slug, or with no active products, are dropped before the area filters
        // and before Take. This means take caps the filtered result.
        var list = tenants
            .Where(t => !string.IsNullOrEmpty(t.Slug) && countBy.GetValueOrDefault(t.CompanyId) > 0)
            .Select(t =>
            {
                // A tenant with no area leaves an as null. The area, district and thana filters
                // then reject it whenever any of those filters is given.
                areaBy.TryGetValue(t.CompanyId, out var an);
                AreaSplit.Split(an, out var city);
                // The score is simply the active product count. Shops with more products rank
                // first, and ties are broken by shop name ignoring case.
                decimal score = countBy[t.CompanyId];
                return new
                {
                    t.CompanyId,
                    Area = string.IsNullOrWhiteSpace(an) ? null : an.Trim(),
                    City = city,
                    District = AreaSplit.Admin(an).District,
                    Thana = AreaSplit.Admin(an).Thana,
                    t.Shop, t.Slug, t.Logo, t.Theme, t.Hero,
                    Score = score,
                };
            })
            .Where(x => area is null || string.Equals(x.Area, area, StringComparison.OrdinalIgnoreCase))
            .Where(x => district is null || string.Equals(x.District, district, StringComparison.OrdinalIgnoreCase))
            .Where(x => thana is null || string.Equals(x.Thana, thana, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Shop, StringComparer.OrdinalIgnoreCase)
            .Take(take)
            .Select(x =>
                new PublicShopSummary(x.CompanyId, x.Area, City: x.City,
                    x.District, x.Thana,
                    string.IsNullOrWhiteSpace(x.Shop) ? x.Slug! : x.Shop!.Trim(), x.Slug!,
                    string.IsNullOrWhiteSpace(x.Logo) ? null : x.Logo.Trim(),
                    x.Theme is { Length: > 0 } ? x.Theme.Trim() : null,
                    string.IsNullOrWhiteSpace(x.Hero) ? null : x.Hero.Trim()))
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
