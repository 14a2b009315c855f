using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Public;

/// <summary>Validated starting state for the pure planner: who is buying, what their account affords, and the live
/// stock truth. The caller (the handler, which already loads/receives these — the balance via its ledger read) supplies
/// snapshots; the planner never touches a database or an evaluator beyond the injected tier one.</summary>
/// <param name="Order">The cart: lines, charges, the engine's pending discount, and the membership instruction riding
/// along (request-time only, <see cref="BusinessPlatform.Domain.Sales.StorefrontOrderDto.RedeemPoints"/> +
/// <see cref="BusinessPlatform.Domain.Sales.StorefrontOrderDto.ApplyBalance"/>). The buyer is
/// <see cref="BusinessPlatform.Domain.Sales.StorefrontOrderDto.CustomerId"/> when set (a resolving code holder), else the
/// rare whole-cart <see cref="BusinessPlatform.Domain.Sales.StorefrontOrderDto.Attribution"/>.
/// Every snapshot below is read once before the per-line loop so an order is a pure function of one consistent set of
/// values: changing a price, a customer's points, a VAT rate, or a chip balance never changes an order already priced.</param>
/// <param name="Stock">Per-line stock truth (untracked products carry a sentinel <c>Tracked = false</c> so they are
/// skipped, never clamped against an unbounded balance).</param>
/// <param name="MembershipEnabled">Resolved <c>Identity:MembershipEnabled</c> flag.</param>
/// <param name="RewardPoints"><see cref="StorefrontOrderDto.CustomerId"/>'s redeemable points (zero when MembershipEnabled off).</param>
/// <param name="VatEnabled">Resolved <c>Security:VatEnabled</c> flag.</param>
/// <param name="DefaultTaxRate">The installation's default VAT %, used when a product's own <c>TaxRate</c> is 0.</param>
/// <param name="TaxInclusive"><c>true</c> when the tenant's <c>TaxMode</c> is <c>inclusive</c>: the unit net is derived from the
/// tax-inclusive total via the product's defining VAT rate. <c>false</c> (default) is tax-exclusive (unit rate is the net,
/// tax added on top). Resolved at the public boundary like <see cref="RewardPointValue"/> /
/// <see cref="VatEnabled"/>, so the (pure) planner never makes a network call. The rate used is the line's own VAT rate
/// (product TaxRate ?? DefaultTaxRate).</param>
/// <param name="RewardPointValue">Resolved <c>Identity:RewardPointValue</c> (money per point; 0 → no points discount).</param>
/// <param name="RewardValue">Resolved "discount" reward (value of one DISC-N unit; 0 when Promo is off).</param>
/// <param name="CustomerBalance"><see cref="StorefrontOrderDto.CustomerId"/>'s on-account balance (unused when
/// <see cref="StorefrontOrderDto.CustomerId"/> is <c>null</c>, e.g. a pure attribution order — money never moves onto an
/// unidentified cart). The chips derive from this against the pre-apply due, NEVER from names/codes.</param>
public sealed record StorefrontOrderContext(
    StorefrontOrderDto Order,
    IReadOnlyList<StorefrontLineStock> Stock,
    bool MembershipEnabled,
    int RewardPoints,
    decimal RewardPointValue,
    decimal RewardValue,
    bool VatEnabled,
    decimal DefaultTaxRate,
    bool TaxInclusive,
    decimal CustomerBalance,
    IReadOnlyDictionary<Guid, decimal>? ItemTaxRates = null);
