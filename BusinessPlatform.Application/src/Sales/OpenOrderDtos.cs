using System.Text.Json;

namespace BusinessPlatform.Application.Sales;

/// <summary>One open POS order as returned to clients.</summary>
public sealed record OpenOrderDto(
    Guid Id, Guid? BranchId, string Label, JsonElement Basket,
    Guid OpenedByUserId, Guid? UpdatedByUserId,
    DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc,
    long Version,
    DateTimeOffset? ClosedAtUtc, Guid? SalesInvoiceId,
    Guid? BillingClaimedByUserId = null, DateTimeOffset? BillingClaimedUntilUtc = null);

/// <summary>Result of saving an open order; <paramref name="Stale"/> marks a version conflict.</summary>
public sealed record OpenOrderSaved(OpenOrderDto? Order, bool Stale);

/// <summary>Create or update an open order, optionally with the last seen <paramref name="Version"/>.</summary>
public sealed record SaveOpenOrder(string Label, JsonElement Basket, long? Version = null);

/// <summary>Close an open order, optionally linking the resulting sales invoice.</summary>
public sealed record CloseOpenOrder(Guid? SalesInvoiceId = null, Guid? ClaimId = null, Guid? SalesClientRef = null);

/// <summary>Release a billing claim on an open order.</summary>
public sealed record ReleaseOpenOrder(Guid ClaimId);

/// <summary>
/// Result of claiming an open order for billing. The ClaimId is the value that ReleaseOpenOrder and
/// CloseOpenOrder carry to identify this claim. ClaimedUntilUtc is the same moment the order
/// reports as BillingClaimedUntilUtc, and is held in UTC like the order's other timestamps.
/// </summary>
public sealed record OpenOrderClaim(Guid ClaimId, DateTimeOffset ClaimedUntilUtc);
