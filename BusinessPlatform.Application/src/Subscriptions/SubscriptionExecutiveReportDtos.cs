namespace BusinessPlatform.Application.Subscriptions;

/// <summary>One forward-looking MRR projection point: the projected
/// monthly recurring revenue for the given year and month.</summary>
public sealed record MrrProjectionPointDto(int Year, int Month, decimal Mrr);

/// <summary>Figures for the platform-growth analytics page, all in the
/// currency given by CurrencyCode.</summary>
public sealed record PlatformGrowthDto(
    string CurrencyCode,

    // Current MRR, paying accounts and average revenue per account.
    decimal Mrr,
    int ActivePaying,
    decimal Arpa,

    // Trailing-30-day motion: new, churned and net new MRR.
    int NewPaying30d,
    decimal NewMrr30d,
    int Churned30d,
    decimal ChurnedMrr30d,
    decimal ChurnRatePct,
    decimal NetNewMrr30d,

    // Retention runway over the next 30 days: renewals due, trials
    // ending, trial conversion and the cash expected from them.
    int RenewalsDue30d,
    decimal RenewalsDueAmount,
    int TrialsEnding30d,
    decimal TrialConversionPct,
    decimal ExpectedTrialMrr,
    decimal ExpectedCash30d,
    // Month-by-month MRR projection.
    IReadOnlyList<MrrProjectionPointDto> Projection,
    int CloudRenewalsDue30d = 0,
    decimal CloudRenewalsDueAmount = 0m,
    decimal ExpectedLifetimeSales30d = 0m);
