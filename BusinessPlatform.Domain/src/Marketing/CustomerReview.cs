using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Marketing;

/// <summary>
/// A customer testimonial / social-review post shown on the marketing site
/// (<c>/customers</c>). Tenantless — these belong to the platform's own
/// marketing surface, not to any one business, so this derives from
/// AuditableEntity rather than TenantEntity. The source-specific fields below
/// are nullable because a testimonial and a portrait Facebook screenshot only
/// sometimes share the same fields.
/// </summary>
public class CustomerReview : AuditableEntity
{
    /// <summary>"facebook" | "testimonial" — controls which field set applies.</summary>
    public string Source { get; set; } = null!;

    /// <summary>
    /// Name shown on the review card.
    /// </summary>
    public string CustomerName { get; set; } = null!;
    /// <summary>Shop/business name shown as the sub-label on Facebook reviews.</summary>
    public string? ShopName { get; set; }

    /// <summary>
    /// The review text shown on the card.
    /// </summary>
    public string Quote { get; set; } = null!;
    /// <summary>Star rating (1–5) for solicited testimonials; null for Facebook reviews.</summary>
    public int? Rating { get; set; }

    /// <summary>Facebook screenshot URL — an Uploads/ path or an absolute media URL.</summary>
    public string? ImageUrl { get; set; }
    /// <summary>Portrait-banner dimensions, when known (Img.md rule 7.2/13.2) — helps
    /// the web card reserve correct aspect-ratio space during lazy load.</summary>
    public int? ImageWidth { get; set; }
    /// <summary>
    /// Height that goes with ImageWidth, for the aspect ratio.
    /// </summary>
    public int? ImageHeight { get; set; }

    /// <summary>Optional click-through (e.g. the Facebook review permalink).</summary>
    public string? SourceUrl { get; set; }

    /// <summary>Review/publish date, displayed in a compact MMM yy label.</summary>
    public DateOnly ReviewedOn { get; set; }

    /// <summary>Lower figure = nearer the front of the curated order.</summary>
    public int SortOrder { get; set; }

    /// <summary>The deliberate gate: a row is only publishable when this is true,
    /// regardless of IsPublished.</summary>
    public bool HasPermission { get; set; }

    /// <summary>
    /// Needs HasPermission as well before the review is shown.
    /// </summary>
    public bool IsPublished { get; set; }
}
