namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Snapshot of the SMS studio balance for a business. Pricing fields are the
/// single source of truth for the client UI — the client never hard-codes rates.
///
/// <para>
/// <see cref="Balance"/> is the total usable credits, made up of
/// <see cref="IncludedRemaining"/> and <see cref="PurchasedRemaining"/>.
/// <see cref="PurchasedExpiresAtUtc"/>, when set, is the expiry of the purchased credits.
/// </para>
/// </summary>
public sealed record SmsBalanceDto(
    int IncludedGrant,
    int IncludedRemaining,
    int PurchasedRemaining,
    int Balance,
    long LifetimeUsed,
    DateTimeOffset? PeriodEndUtc,
    decimal RatePerSms,
    string CurrencyCode,
    int LowBalanceThreshold,
    bool GatewayReady,
    DateTimeOffset? PurchasedExpiresAtUtc = null,
    int PurchaseValidityDays = SmsDefaults.PurchaseValidityDays,
    bool PurchaseExpiringSoon = false,
    // The validity-tier set ("minSms:validDays" CSV) so the purchase UI can mirror the
    // server via a local stepped lookup. Defaults to the compiled seed.
    string PurchaseValidityTiers = SmsDefaults.PurchaseValidityTiers);
