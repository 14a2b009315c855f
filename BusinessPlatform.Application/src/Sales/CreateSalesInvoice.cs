using System.Text.Json.Serialization;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// One sale as posted by POS, e-commerce, the offline queue or the recurring runner. Positional
/// parameters with defaults bind from JSON, so every optional field falls back to zero, false or
/// null when absent. A null or empty Payments list means a credit sale, and ClientRef lets a
/// retried POST return the same document instead of creating a second one.
/// </summary>
public sealed record CreateSalesInvoice(
    Guid? PartyId,
    Guid? WarehouseId,
    DateOnly Date,
    SaleType SaleType,                       // frontend classifies, like purchases
    IReadOnlyList<SalesLineInput> Lines,
    IReadOnlyList<SalesPaymentInput>? Payments = null,  // null/empty = credit (udhaar)
    decimal DocumentDiscount = 0,
    decimal Charges = 0,
    string? Notes = null,
    string? Number = null,
    decimal? TaxRate = null,                 // optional whole-invoice rate; else per-line rates sum
    string? ChargesLabel = null,             // "Service" | "Delivery" | "Other" (labels the charges column)
    DateOnly? DueDate = null,                // udhaar only: defaults to Date + tenant grace
    Guid? SalesChannelId = null,             // attribution only (IG/FB/AMZ/…) — override the party's
    decimal ChangeAmount = 0,                // cash handed BACK to the customer — a negative Cash line (not revenue)
    decimal SettleOutstanding = 0,           // past-due applied inline to this bill (negative Income line)
    Guid? SettleOutstandingAccountId = null, // the medium taken (e.g. cash) for the settle line
    decimal RewardRedeemed = 0,              // reward points spent on this bill — valued off-books (no JE)
    bool PayInFull = false,                  // server-side outstanding so concurrent retries can't overpay
    Guid? PayInFullAccountId = null,         // the medium to settle into (used when PayInFull)
    PaymentMethod PayInFullMethod = PaymentMethod.Cash, // its payment method (used when PayInFull)
    Guid? RecurringInvoiceId = null,         // set by the recurring runner to link generated docs
    Guid? SalesPersonId = null,              // overrides the party's default sales person on this doc
    Guid? ClientRef = null,                  // idempotency key: a retried POST returns the same document
    string? CouponCode = null,               // optional coupon to apply & record as a redemption
    Guid? StorefrontOrderId = null,          // checkout only: the storefront cart to mark Converted on commit
    Guid? CounterId = null,                  // the till/counter this sale is rung up at
    int? EmiMonths = null,                   // checkout only: the customer's EMI plan → an EMI sale type
    DateOnly? EmiFirstDueDate = null,        // first-Saturday anchor for the EMI due dates
    bool ForDelivery = false,                // checkout only: testing / home delivery — snapshot ride on, free delivery
    decimal CreditApplied = 0,               // e-commerce store-credit voucher value applied
    bool IsWholesale = false,                // bulk buyer — uses the tenant's wholesale price list instead of MRP
    // v2.8.2: server-side credit-limit guard. Every effective-price client (POS, e-commerce,
    // offline queue) runs bills through this same invoice route now, so the limit is enforced
    // HERE instead of a client gate — a retried POST and a synced offline bill can't bypass it.
    bool ConfirmOverCreditLimit = false,
    // TRUE when this bill bypassed the body-cookie/bfcache anti-CSRF gate on the strength of a
    // signed Idempotency-Key (a fetch-initiated offline sale — a bfcache-resumed page can't forge
    // one). Such a bill is too large/valuable to land silently as pending past the credit limit
    // — the synced TILL one needs an office confirmation — so it auto-confirms at no extra risk
    // beyond what the key already proved.
    bool IsReplay = false,
    // POS round-off / other additive extra costs (v2.8.2): same shape as the purchase extra-cost
    // lines, so check out accepts them (on the POST side, not just edit) and persists them in
    // `SaleExtraCost`. Folded into the invoice belt so the remainder, change and the Rs-0 belt
    // all still close exactly.
    IReadOnlyList<Purchases.PurchaseExtraCostInput>? SaleCosts = null,
    Guid? SaleCostAccountId = null,
    // POS-only ad-hoc service charge (v2.8.2): percent of the post-discount subtotal, added
    // server-side BEFORE the belt (tax base + rounding). Null = not applying one; the caller
    // must resolve "default on" before this payload (nothing server-side invents a charge).
    decimal? ServiceChargePercent = null,
    // Referral partnership: stamps this document's per-line referrer.
    Guid? ReferrerId = null,
    IReadOnlyList<BusinessPlatform.Application.Jewellery.GoldRateSeen>? GoldRates = null,
    // The grand total the till last showed, re-checked SERVER-SIDE at checkout: a resumed/bfcache
    // page holds the close prices it was rung up at; if a gold/silver repricing landed since, the
    // recomputed raw grand total drifts from this and the sale is refused until Refresh re-rings it
    // (no overcharge). Same contract as `GoldRates` — JSON (offline replay / tests) only; null on
    // the ordinary POST (MVC model binder ignores it).
    decimal? ExpectedTotal = null) {
    // Checkout-only flags below carry JsonIgnore, so incoming JSON can never set them; only the
    // route that builds the command can, and a deserialized command always starts with them false.
    [JsonIgnore] public bool IsCheckout { get; init; }        // route-set: POST /sales/checkout

    /// <summary>Checkout-only: a short walk-out (Payments summing less than the grand total) is allowed and the
    /// difference recorded as the customer's debt (an underpaid bill). Route-set from the explicit
    /// <c>allowUnderpayment</c> flag on POST /sales/checkout body / the offline queue (UI gates the toggle through
    /// <c>ShortfallMath.isAllowed</c>, which requires a linked customer).</summary>
    [JsonIgnore] public bool AllowShortfall { get; init; }
    /// <summary>Exchange continuity: the original sale a returned-item exchange came from. POST guards it
    /// (one exchange per sale, exactly what it returned) and stamps <c>Exchange.ExchangeOfInvoiceId</c>.</summary>
    [JsonIgnore] public Guid? ExchangeOfInvoiceId { get; init; }
    // Clamp a credit payment to what's actually outstanding? True for explicit credit sale type
    // only — an offline WHOLESALE sale goes Credit app-side and must keep its overpayment
    // rejected straight (see Sales.Validate). Route-set like IsCheckout — never read from JSON.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ClampCredit { get; init; }       // route-set: POST /sales/invoice
    // Optional Rx fields (prescription data snapshot on the bill):
    // the offline queue had these (`ox*`) but online checkout dropped them. Validated + clamped
    // like Notes.
    public string? RxDoctor { get; init; }
    // The Rx fields are ordinary init properties, not JsonIgnore'd, so unlike the route-set flags
    // above they are read from incoming JSON.
    public string? RxPatient { get; init; }
    public string? RxNote { get; init; }
}
