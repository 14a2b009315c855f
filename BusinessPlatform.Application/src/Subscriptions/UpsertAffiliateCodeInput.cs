/*
 * Immutable input describing a code's details; IsActive defaults to true when the caller omits it.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

public sealed record UpsertAffiliateCodeInput(
    string Code,
    string? Description,
    BillingCycle? AppliesToCycle,
    DateTimeOffset? ValidUntilUtc,
    bool IsActive = true);
