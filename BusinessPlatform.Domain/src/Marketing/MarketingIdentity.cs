using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Marketing;

/// <summary>
/// First-party attribution identity for one Aegis user. Meta's Ads Manager
/// attribution is client-side (matched by _fbp/_fbc), so a buyer's WhatsApp
/// number must be joinable to the browser that clicked the ad — this row is
/// that join. Control-plane (no tenant column): identity is platform-wide,
/// not per-business. Derived from <see cref="EntityBase"/> so reads need the
/// explicit <c>IgnoreQueryFilters()</c> every tenancy-blind platform table uses.
/// </summary>
public class MarketingIdentity : EntityBase
{
    /// <summary>
    /// The Aegis user the browser ids belong to.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>Meta Pixel browser id (_fbp cookie). Set by the _Marketing.cshtml
    /// bootstrap; null when the cookie wasn't present (blocked / not yet loaded).</summary>
    public string? Fbp { get; set; }

    /// <summary>Meta click id (_fbc cookie) — present only for visitors who came
    /// from a Meta ad. This is the strongest single attribution signal Meta uses
    /// for client-side campaign credit.</summary>
    public string? Fbc { get; set; }

    /// <summary>First-seen, kept for parity with AttributionCaptureService's own
    /// upsert fields; platform ad forensics can still compare first/latest IPs.</summary>
    public string? UserAgent { get; set; }
    /// <summary>
    /// The client's IP address at capture.
    /// </summary>
    public string? IpAddress { get; set; }

    /// <summary>CountryIp* from the CF-IPCountry/CF-IPCity/CF-IPRegion edge headers.</summary>
    public string? Country { get; set; }
    /// <summary>
    /// City from the edge header.
    /// </summary>
    public string? City { get; set; }
    /// <summary>
    /// Region from the edge header.
    /// </summary>
    public string? Region { get; set; }

    /// <summary>The page URL the identity was captured from (normally /pricing).</summary>
    public string? SourceUrl { get; set; }

    /// <summary>GA4's own `_ga` cookie value (the `GA` segment after the last
    /// dot) — captured ad-free in ga-consent.js so a live `generate_lead` event
    /// can reach GA4's Realtime/Events UI even when Meta's pixel is
    /// consent-gated or adblocked. Tracking/analytics only — no credentials,
    /// no internal ids.</summary>
    public string? GaClientId { get; set; }

    /// <summary>Refreshed on every hit (self-serve <c>/api/me/marketing</c> path).
    /// <b>Not</b> "latest ad click" — that's <see cref="MarketingAttribution.LastSeenAtUtc"/>.</summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
