using System.Text.Json.Serialization;
using System.Text.Json;

namespace BusinessPlatform.Application.Messaging;

/// <summary>Balance tile for the Messaging → SMS Bulk landing page.</summary>
public sealed record SmsBalanceBriefDto(
    int Balance,
    int LowBalanceThreshold,
    DateTimeOffset? PurchasedExpiresAtUtc,
    bool PurchaseExpiringSoon);

/// <summary>Admin Finance → Messaging → SMS Bulk summary tile.</summary>
public sealed record SmsAdminSummaryDto(
    decimal? ProviderBalance,
    int OwedSms,
    int? BalanceCoversSms,
    int? ShortfallSms,
    decimal? RechargeNeeded,
    int? BalanceDays,
    int PendingTopUps,
    SmsPnlDto Month,
    string CurrencyCode);

/// <summary>One row of the admin "Find account" picker.</summary>
public sealed record SmsAccountMatchDto(
    Guid OwnerUserId,
    string Name,
    string? Email,
    string? Phone,
    string? BusinessNames,
    int Balance);
