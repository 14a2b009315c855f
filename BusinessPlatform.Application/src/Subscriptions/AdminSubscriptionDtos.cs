using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

// ── Response DTOs (read model) ────────────────────────────────────────
// Owner: Subscriptions team. These are the wire shapes the SuperAdmin
// subscription screens (LIST + DETAIL) consume — admin reach moves here
// from the Billing team. Mapping lives in AdminSubscriptionService (the
// projection is one query, not page-size extra round trips). Caller
// authorization is the endpoint policy's single job — never the service's.

/// <summary>
/// One subscriptions LIST row: the Subscription plus its owner identity, plan
/// identity, effective cycles+amount (resolved via the effective-cycle
/// rule in AdminSubscriptionService — never re-implemented here), the
/// derived Monthly-Recurring-Revenue the list shows (0 for non-ACTIVE — a
/// PAST_DUE/SUSPENDED subscription contributes no revenue), and the real
/// payment totals (sum/count/last of its own
/// Orders' Payments — kept on the list row, never the detail endpoint).
/// Named Admin* because PlatformAccounts has its own SubscriptionDto for the
/// caller's own billing page.
/// </summary>
public sealed record AdminSubscriptionDto(
    Guid SubscriptionId,
    Guid OwnerUserId,
    string OwnerEmail,
    string OwnerName,
    Guid PlanId,
    string PlanCode,
    string PlanName,
    BillingCycle BillingCycle,
    SubscriptionStatus Status,
    DateTimeOffset? TrialEndUtc,
    DateTimeOffset? CurrentPeriodStartUtc,
    DateTimeOffset? CurrentPeriodEndUtc,
    DateTimeOffset? SuspendedAtUtc,
    string? SuspensionReason,
    decimal Mrr,
    decimal TotalPaid,
    int PaymentCount,
    DateTimeOffset? LastPaymentAtUtc,
    DateTimeOffset CreatedAtUtc,
    // Non-null only for a LifetimeDeal (runs
    // parallel to, never instead of, the unified columns above); null for
    // every other Subscription, so one projection serves both.
    AdminLifetimeDto? Lifetime = null,
    // The email-derived device-freshness proxy
    // (max MachineFingerprint.LastValidatedAtUtc over this owner's LIVE
    // licences, one query); null when the owner has no License recorded.
    DateTimeOffset? LastActiveAtUtc = null);

/// <summary>
/// Files&amp;Gallery — the cloud-NEXUS entitlement carried on the
/// lifetime licence. One row per LifetimeDeal Subscription; the
/// Web7 BackendSyncGate consumes CloudOn.
/// </summary>
public sealed record AdminLifetimeDto(
    Guid LicenseId,
    string PlanCode,
    string PlanName,
    bool CloudOn,
    DateTimeOffset? CloudUntilUtc);

/// <summary>
/// MANAGE view: one Subscription plus its real payment history (every
/// Stripe-confirmed payment across every Order of the owner, never a localAt
/// append log).
/// </summary>
public sealed record AdminSubscriptionDetailDto(
    AdminSubscriptionDto Subscription,
    IReadOnlyList<SubscriptionPaymentDto> Payments);
