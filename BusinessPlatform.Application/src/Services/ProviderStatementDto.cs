namespace BusinessPlatform.Application.Services;

/// <summary>Every individual payout made to the provider.</summary>
public sealed record ProviderPayoutRow(
    DateOnly Date,
    string Number,
    string Account,
    decimal Amount,
    string Note);

/// <summary>A provider's statement for a date range: earned and paid totals, the outstanding balance, sales and payouts.</summary>
public sealed record ProviderStatementDto(
    Guid ProviderId,
    string ProviderName,
    DateOnly From,
    DateOnly To,
    decimal RangeEarned,
    decimal RangePaid,
    decimal OutstandingAllTime,
    IReadOnlyList<ProviderHistoryRow> Sales,
    IReadOnlyList<ProviderPayoutRow> Payouts,
    bool Truncated);
