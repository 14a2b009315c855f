using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// Submitted by a business owner who wants to refer other businesses and
/// earn a commission.
/// </summary>
public sealed record JoinAffiliateInput(
    string Name,
    string Email,
    string Phone,
    string? DesiredCode,
    PayoutMethod PayoutMethod,
    string PayoutAccountNumber,
    string PayoutAccountName,
    string? PayoutBankName = null);
