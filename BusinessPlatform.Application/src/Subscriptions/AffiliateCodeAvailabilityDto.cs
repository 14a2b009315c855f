/*
 * Immutable result telling whether a code is available, with an optional reason.
 */
namespace BusinessPlatform.Application.Subscriptions;

public sealed record AffiliateCodeAvailabilityDto(
    string Code,
    bool Available,
    string? Reason);
