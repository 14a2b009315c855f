using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Marketing;

/// <summary>
/// One blog article on the marketing site (v2.8.8). Tenantless like
/// <see cref="CustomerReview"/> — authored by the platform team for SEO/thought
/// leadership, read on the public site by anonymous visitors, so it derives from
/// AuditableEntity rather than TenantEntity (a global tenant query filter would
/// make anonymous reads return nothing).
///
/// Bilingual content lives inline (Title/Excerpt/Body En+Bn) rather than as a
/// separate translation table: posts are few (tens), the surfaces read them
/// wholesale, and the seed + edit UI treat a post as one unit.
///
/// Body is GitHub-flavoured Markdown stored raw; the web tier renders it with
/// the Markdig pipeline. Images inside the body are ordinary `![alt](url)` URLs
/// supplied by the author/seeder.
/// </summary>
public class BlogPost : AuditableEntity
{
    /// <summary>URL segment — globally unique, lowercase, hyphenated. The public
    /// route is /blog/{Slug}.</summary>
    public string Slug { get; set; }

    /// <summary>
    /// English title; every text field has both an En and a Bn form.
    /// </summary>
    public string TitleEn { get; set; }
    /// <summary>
    /// Bangla title.
    /// </summary>
    public string TitleBn { get; set; }

    /// <summary>Short card/meta-description copy, one sentence.</summary>
    public string ExcerptEn { get; set; }
    /// <summary>
    /// Bangla excerpt.
    /// </summary>
    public string ExcerptBn { get; set; }

    /// <summary>Markdown body, English.</summary>
    public string BodyEn { get; set; }
    /// <summary>Markdown body, Bangla.</summary>
    public string BodyBn { get; set; }

    /// <summary>Cover image (absolute or site-relative URL); null = no cover.</summary>
    public string? CoverUrl { get; set; }
    /// <summary>Cover alt text, per locale — falls back to title when blank.</summary>
    public string? CoverAltEn { get; set; }
    /// <summary>
    /// Bangla alt text; falls back to the title when blank.
    /// </summary>
    public string? CoverAltBn { get; set; }

    /// <summary>One of <see cref="BlogCategories"/>; drives the filter chips and
    /// shows as a kicker label. Plain string (not an enum) so adding a category
    /// later is a data change, matching <see cref="CustomerReview.Source"/>.</summary>
    public string Category { get; set; } = BlogCategories.Guides;

    /// <summary>Comma-separated free keywords (e.g. "pharmacy, POS, Bangladesh").</summary>
    public string? Tags { get; set; }

    /// <summary>Bylined author shown under the title. Defaults to the generic
    /// "Cytanex Team".</summary>
    public string? AuthorName { get; set; } = "Cytanex Team";

    /// <summary>Publish date — backdated so the dated-article signal is real, and
    /// trackable from day one rather than stamped at seed time.</summary>
    public DateOnly PublishedOn { get; set; }

    /// <summary>Draft posts stay out of the public list and 404 on their slug; the
    /// admin list still shows them so they can be reviewed before flipping the switch.</summary>
    public bool IsPublished { get; set; }

    /// <summary>Pinned posts surface first in the public list regardless of date.</summary>
    public bool IsFeatured { get; set; }
}

/// <summary>
/// The closed set of blog categories — also the public filter-chip values and
/// the URL-safe slug for <c>/blog/category/{slug}</c>. Validated server-side at
/// create/update (an unknown category is a 400, not a silently-orphaned post
/// that no chip can ever reach). The public contract is frozen the same way
/// <see cref="BusinessPlatform.Domain.Enums.CampaignEventCodes"/> is.
/// </summary>
public static class BlogCategories
{
    /// <summary>
    /// These values appear in the public URLs and filter chips; renaming one breaks existing links.
    /// </summary>
    public const string Guides = "guides";
    /// <summary>
    /// Category value for pharmacy posts.
    /// </summary>
    public const string Pharmacy = "pharmacy";
    /// <summary>
    /// Category value for retail posts.
    /// </summary>
    public const string Retail = "retail";
    /// <summary>
    /// Category value for accounting posts.
    /// </summary>
    public const string Accounting = "accounting";
    /// <summary>
    /// Category value for comparison posts.
    /// </summary>
    public const string Comparisons = "comparisons";
    /// <summary>
    /// Category value for platform updates.
    /// </summary>
    public const string Updates = "updates";

    /// <summary>All recognised categories — the controller/validator gate and
    /// the admin editor's chip list both read this one array.</summary>
    public static readonly string[] All =
    [
        Guides, Pharmacy, Retail, Accounting, Comparisons, Updates,
    ];
}
