namespace BusinessPlatform.Application.Reports;

/// <summary>One channel's sales for the period. ChannelId is nullable.</summary>
public sealed record SalesChannelRow(
    Guid? ChannelId,
    string Channel,
    bool IsOnline,
    int Orders,
    decimal Sales,
    decimal Received,
    decimal CommissionPercent = 0m,
    decimal Commission = 0m,
    decimal Net = 0m);
