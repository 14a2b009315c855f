/*
 * Collects, as compile-time string constants, the setting keys that the SMS credit pricing,
 * top-up, purchase validity and send-cost rules look up.
 */
namespace BusinessPlatform.Application.Messaging;

/// <summary>Setting keys the SMS credit and cost rules read.</summary>
public static class SmsSettingKeys
{
    /// <summary>
    /// Each string value is the lookup key itself, so editing one points every reader at a
    /// different setting instead of renaming the one already stored.
    /// </summary>
    public const string DefaultRate = "sms.rate.default";
    public const string LowBalanceThreshold = "sms.low_balance_threshold";
    public const string MinTopUpCredits = "sms.topup.min_credits";
    public const string PurchaseValidityDays = "sms.purchase.validity_days";
    public const string CostNonMasking = "sms.cost.non_masking";
    public const string CostMasking = "sms.cost.masking";
    public const string GatewayFeePercent = "sms.cost.gateway_fee_percent";
    public const string MaskingInUse = "sms.cost.masking_in_use";
    public const string PurchaseValidityTiers = "sms.purchase.validity_tiers";
    public const string TrialCredits = "sms.trial_credits";
}
