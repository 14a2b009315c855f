namespace BusinessPlatform.Application.Public;

/// <summary>
/// Public projection of a storefront order — only the caller's own order
/// (matched by phone number in the authorized outlet). Lines are included for
/// the history detail view.
/// </summary>
public sealed record StorefrontOrderDto(
    Guid Id,
    string Number,
    Guid PartyId,
    string PartyName,
    string Phone,
    DateOnly Date,
    Domain.Sales.StorefrontOrderStatus Status,
    decimal Total,
    string Note,
    Guid? QuotationId,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<StorefrontOrderLineDto> Lines,
    // Applied delivery charge — separate so the storefront divides item
    // money by SubTotal. The clean `=SubTotal+DeliveryCharge−
    // DiscountAmount` check uses these components instead of guessing
    // from Total (which would false-fail every ordinary order back then).
    decimal SubTotal = 0m,
    decimal DeliveryCharge = 0m,
    // Savings split out from Total: DiscountAmount is the merchant
    // promotion discount; CouponCode + CouponDiscount name a takeout
    // coupon. The checkout page shows these so a typed code visibly
    // reduces the total.
    decimal DiscountAmount = 0m,
    string? CouponCode = null,
    decimal CouponDiscount = 0m,
    // Stored at checkout — null means an old row that didn't record one
    // (backwards-compatible; the detail page shows the generic note then).
    string? DeliveryAddress = null,
    // Number even for old rows; the history page uses `:F2`, which throws
    // on null, so default to 0m rather than leaving it null.
    decimal OtherCharge = 0m,
    string? OtherChargeLabel = null,
    // VAT fields (v2.4.9 / 2026-05-21). Captured at checkout from the
    // profile's CompanyTaxRate. Storefront line display still shows the
    // pre-VAT SubTotal for menu consistency; Total includes TaxAmount.
    // Legacy rows return null/0 and the storefront 'VAT' section is
    // simply suppressed.
    decimal? TaxRate = null,
    decimal TaxAmount = 0m,
    // v2.4.25 / 2026-05-30 — customer's per-order "Earn Rewards"
    // toggle. False (default) = no points allocated for this invoice.
    // True = the merchant's accrue/absorb path will populate the
    // PartyPointLedger for this invoice on SO Done. Renders a badge
    // next to the order on the storefront's order-status page.
    bool UseRewardPoints = false,
    /// v2.4.27 / 2026-05-30 — sales-invoice linkage. Populated on SO
    /// Done when the merchant's setting has BillingMode = PerInvoice.
    /// Null for Monthly mode or for a SO that's still Pending /
    /// Confirmed / Rejected. The customer storefront uses these to
    /// show the matching receipt on /me/{slug}/invoice/{uuid}.
    Guid? SalesInvoiceId = null,
    string? SalesInvoiceNumber = null,
    // v2.4.15 / 2026-05-31 — historical live-tracker anchor timestamp.
    // Populated by StorefrontOrderService.Get from the SO's
    // StatusChangedAtUtc so the tracker's elapsed-time computation
    // survives "press F5 after 2 hours" instead of resetting to 0s.
    // Null on SOs that haven't been progressed yet.
    DateTimeOffset? StatusChangedAtUtc = null);
