namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Built-in SMS studio defaults: balance thresholds, trial credits, purchase validity
/// and per-SMS pricing. The pricing figures are referenced by the balance response and
/// the top-up quote, so the client never hard-codes them.
/// </summary>
public static class SmsDefaults
{
    /// <summary>Balance below this raises a low-balance signal in the UI.</summary>
    public const int LowBalanceThreshold = 50;

    /// <summary>Minimum credits per self-serve top-up.</summary>
    public const int MinTopUpCredits = 100;

    /// <summary>Free trial credits granted to a business.</summary>
    public const int TrialCredits = 20;

    /// <summary>Default validity (days) of purchased credits.</summary>
    public const int PurchaseValidityDays = 30;

    /// <summary>
    /// Compiled default validity tiers as "minSms:validDays" pairs
    /// (1,000→60d, 5,000→90d, 10,000→180d, 25,000→365d).
    /// </summary>
    public const string PurchaseValidityTiers = "1000:60,5000:90,10000:180,25000:365";

    /// <summary>ISO 4217 currency code for SMS pricing — always BDT.</summary>
    public const string CurrencyCode = "BDT";

    /// <summary>Per-SMS rate (BDT).</summary>
    public const decimal RatePerSms = 0.40m;

    /// <summary>NonMasking per-segment cost = RatePerSms.</summary>
    public const decimal CostNonMasking = RatePerSms;

    /// <summary>Masking per-segment cost (BDT).</summary>
    public const decimal CostMasking = 0.55m;

    /// <summary>Gateway fee, percent.</summary>
    public const decimal GatewayFeePercent = 1.5m;
}
