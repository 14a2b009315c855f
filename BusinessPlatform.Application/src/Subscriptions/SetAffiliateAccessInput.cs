/*
 * Two records: a per-user row with an Enabled flag, and an input pairing an email with the Enabled
 * value.
 */
using System;

namespace BusinessPlatform.Application.Subscriptions;

public sealed record AffiliateAccessRowDto(
    Guid UserId,
    string Email,
    string DisplayName,
    bool Enabled);

public sealed record SetAffiliateAccessInput(string Email, bool Enabled);
