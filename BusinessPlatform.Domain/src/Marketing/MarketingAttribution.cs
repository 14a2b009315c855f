using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Marketing;

/// <summary>
/// Session-level acquisition attribution. One row
/// per capturing visitor (cookie-stable <c>visitorId</c>), UPSERTED on every
/// anonymous marketing hit so <c>LastSeenAtUtc</c> updates without multiplying
/// rows per pageview — same discipline as MarketingIdentity.
/// First-seen fields are immutable after the FIRST write.
///
/// Control-plane (no tenant filter) — acquisition is lead-level, campaign codes
/// are platform-wide Aegis codes rather than a business booking code.
/// </summary>
public class MarketingAttribution : EntityBase
{
    /// <summary>
    /// The user this visitor is linked to.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>Cookie-stable acquisition identity — the upsert key, NOT null-lookup
    /// (SQL NULL ≠ NULL comparison semantics matter here). Stored as
    /// a string (UUID-as-TEXT matching AspNetUsers.Id) rather than a typed Guid because
    /// of one genuine EF provider difference: generic <c>IEntityTypeConfiguration&lt;T&gt;</c>
    /// configs apply regardless of which provider assembly the DbContext is compiled
    /// against, and <c>Guid</c> isn't a type Pomelo's <c>MySqlDbType</c> covers at all
    /// (actual prod error — "The store type could not be inferred for
    /// System.Guid") — while Npgsql's <c>NpgsqlDbType</c> DOES cover Guid natively.
    /// Picking the one lowest-common-denominator type that works on BOTH providers
    /// avoids maintaining parallel Npgsql/MySQL-specific configurations for a single
    /// column. Callers pass <c>.ToString()</c>d guids.</summary>
    public string? VisitorId { get; set; }

    /// <summary>"direct" when none of the UTM values were supplied at all — never
    /// nulls, so downstream grouping (founder-report top sources) can rely on it.</summary>
    public string FirstSource { get; set; }

    /// <summary>"none" when no utm_medium was supplied, for the same reason as
    /// <see cref="FirstSource"/>.</summary>
    public string FirstMedium { get; set; }

    /// <summary>
    /// Exact utm_campaign string; AdCampaignSpend.CampaignId joins on it, so don't change its form.
    /// </summary>
    public string? FirstCampaign { get; set; }
    /// <summary>Often "influencer avatar", records the exact UGC creative — a
    /// content dimension for creative-level performance tracking.</summary>
    public string? FirstContent { get; set; }
    /// <summary>
    /// The utm_term from the first visit.
    /// </summary>
    public string? FirstTerm { get; set; }

    /// <summary>fbclid/gclid present at first seen — "ad" vs "organic". Null when the
    /// first visit wasn't a click-through (e.g. SEO/social referrer).</summary>
    public string? FirstClickType { get; set; }

    /// <summary>
    /// Referrer on the first visit.
    /// </summary>
    public string? FirstReferrer { get; set; }
    /// <summary>
    /// Landing page of the first visit; fixed after the first write.
    /// </summary>
    public string? FirstLandingPage { get; set; }
    /// <summary>
    /// Time of the first visit; never overwritten.
    /// </summary>
    public DateTimeOffset? FirstSeenAtUtc { get; set; }

    /// <summary>The most recent visit's attribution, refreshed on later hits.</summary>
    public string? LastSource { get; set; }
    /// <summary>
    /// Medium of the latest visit.
    /// </summary>
    public string? LastMedium { get; set; }
    /// <summary>
    /// Campaign of the latest visit.
    /// </summary>
    public string? LastCampaign { get; set; }
    /// <summary>fbclid present → "ad"; otherwise null (organic). Same rationale
    /// as <see cref="FirstClickType"/> — mid-funnel attribution signal.</summary>
    public string? LastClickType { get; set; }
    /// <summary>
    /// Time of the latest visit, refreshed on every upsert.
    /// </summary>
    public DateTimeOffset? LastSeenAtUtc { get; set; }

    /// <summary>
    /// When the row was first inserted.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Refreshed on each upsert.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
