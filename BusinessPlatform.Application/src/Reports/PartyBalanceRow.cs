namespace BusinessPlatform.Application.Reports;

/// <summary>One party's outstanding balance.</summary>
public sealed record PartyBalanceRow(
    Guid PartyId,
    string? Party,
    string? Phone,
    decimal Balance);
