/*
 * Positional result record; ReferralId is a nullable Guid, and the commission count, amount and
 * currency code are carried together.
 */
using System;

namespace BusinessPlatform.Application.Subscriptions;

public sealed record AttributeReferralResultDto(
    bool ReferralCreated,
    Guid? ReferralId,
    string AlreadyAttributedTo,
    int CommissionsCreated,
    decimal CommissionAmount,
    string CurrencyCode);
