using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Public;

/// <summary>The public side: anonymous, shareable, read-only customer-facing pages, resolved purely from the
/// unguessable codes the page itself already holds (a token, a slug, a phone number, a warranty code). No <c>/public</c>
/// sales-order/purchase-order/csrf_token/shop_list monkeypatch was observed in any served bundle
/// (<c>Module81-LiveProbe-Findings.md</c>); no existing endpount in this codebase ever laundered a shop-session token onto a
/// session-less route, so these never borrow one <c>AccessGuard</c> attached to an actual store. Each minimum
/// API is matched on shape, status and only the fields the SPA already reads — not full-body diff. <see cref="PublicOrderPage"/>
/// against a store never book — genuinely not adopted for this customer order page.</summary>
public interface IPublicService
{
    /// <summary>Minimum dual-use Bill Viewer cutover: a receipt <b>or</b> order, picked by the shape of <paramref name="token"/>
    /// (UUID-bound order token vs opaque bill token). Order links use the received-on timestamp for ordinary receipt rendering.
    /// Returns <see cref="Error.NotFound"/> for a forged, expired or trashed target.</summary>
    Task<Result<PublicInvoicePage>> InvoiceAsync(string token, CancellationToken ct);

    /// <summary>The public page family root — <paramref name="slug"/> is the
    /// unguessable per-business code (SPEC's own word "slug", not a guessable storeId); a slug that doesn't resolve to an
    /// ACTIVE, non-trashed business answers the *exact* same not-found as a bad invoice token (no store fingerprinting by
    /// probing slugs). Deliberately not guessing WHAT `/public/shop_info.php` exposes — only what the customer-facing
    /// surface itself needs (Search & matching: Brand Name + Town + short tagline): shop display name, contact number, and
    /// the four location labels as plain denormalized text (NOT the internal uuid fk — an unreferenced uuid here would be
    /// a pure fingerprinting handle with no honest use). No cost, no margin, no employee name, no internal stock count —
    /// Public_Product_Access_Matrix's own rule.</summary>
    Task<Result<PublicShopDto>> ShopAsync(string slug, CancellationToken ct);

    /// <summary>The shop home's own checkbox spelled honestly: <c>Show the due-amount box on the home page?</c>.
    /// When off, the page answers the SAME not-found as a bad slug, so the box simply does not exist for a customer instead of asking
    /// for a phone number that can answer nothing.</summary>
    Task<Result<PublicDueResult>> DueCheckAsync(string slug, string phone, CancellationToken ct);

    /// <summary>The warranty page's OWN switch (<c>ShowWarrantyPage</c>): its own lookup in a different shape — the WARRANTY CODE is the key (a SERIAL number is only ever unique
    /// WITHIN one product; across the store, only the (productId, serial_no) pair is the founded row's actual guarantee),
    /// so this one genuinely needs <i>which product</i> as well: found = returns that sale's product snapshot +
    /// its own warranty policy; ambiguous (same serial on two different products — a real, non-exotic collision, e.g.
    /// "2026" on both a bottle and a box) = <c>matches</c> carries every candidate honestly rather than silently picking one;
    /// none = valid=false (matching the order page's own empty-vs-404 distinction: a serial that genuinely does not exist
    /// at this store says so plainly, it's not hidden as an error).</summary>
    Task<Result<PublicWarrantyResult>> WarrantyCheckAsync(string slug, string query, CancellationToken ct);

    /// <summary>The self-service catalogue: the store's own visibility-flagged catalogue, grouped the way its POS
    /// groups it (category tabs), with the store's own tax/delivery figures and the customer's prior balances applied. URL-shareable
    /// (category + page + search), no auth (shareable-URL stateless rule).</summary>
    Task<Result<PublicStorePage>> StoreAsync(string slug, string? search, Guid? categoryId, int page, CancellationToken ct);

    /// <summary>Anonymous order placement: a narrow contract (customer + who-for + slips + payment), NEVER a session,
    /// a tenant header or a role. Server re-reads prices and tax (storefront segment carries no cost), decrements stock, books it on
    /// the same documents table as every other sale and flags it for the driver app.</summary>
    Task<Result<PublicOrderResult>> PlaceOrderAsync(string slug, PublicOrderInput input, CancellationToken ct);

    /// <summary>Applies a catalogue coupon before payment without creating a sale or raising its use count.</summary>
    Task<Result<PublicCouponPreview>> CheckCouponAsync(string slug, PublicOrderInput input, CancellationToken ct);

    /// <summary>"No store found" reaches → the public all-shops list, preferring this business's own site flags
    /// and falling back to every active one. Newest onboard last-created order last, so the top two
    /// (the landing page's live "recently added" proof) is the first page of this list.</summary>
    Task<IReadOnlyList<PublicShopSummary>> ListShopsAsync(int take, string? area, string? district, string? thana, CancellationToken ct);

    /// <summary>The landing page's public growth proof from the same unfiltered published directory, without hiding an active shop
    /// merely because its site is not listed.</summary>
    Task<RecentSignupsDto> RecentSignupsAsync(int take, CancellationToken ct);
}
