namespace BusinessPlatform.Application.Marketing;

/// <summary>Backend-computed operational counts for one account.</summary>
public sealed record AccountRecordSummaryDto(
    int SalesCount,
    decimal SalesTotal,
    int ProductCount,
    decimal DueTotal);
