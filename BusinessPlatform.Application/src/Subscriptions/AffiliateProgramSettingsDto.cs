using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>Affiliate program settings DTO.</summary>
public sealed record AffiliateProgramSettingsDto(
    bool Enabled,
    decimal CommissionPercent,
    bool RecurringCommission,
    decimal RecurringCommissionPercent,
    decimal DiscountPercent,
    BillingCycle? DiscountCycle,
    decimal MinPayoutAmount,
    int HoldDays,
    int CookieDays,
    bool AutoApprove);
