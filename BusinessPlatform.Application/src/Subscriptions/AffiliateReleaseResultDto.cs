/*
 * Positional record returning a found flag, the freed codes, a count of kept codes and two partner
 * flags.
 */
using System.Collections.Generic;

namespace BusinessPlatform.Application.Subscriptions;

public sealed record AffiliateReleaseResultDto(
    bool Found,
    IReadOnlyList<string> FreedCodes,
    int KeptCodes,
    bool PartnerRemoved,
    bool PartnerSuspended);
