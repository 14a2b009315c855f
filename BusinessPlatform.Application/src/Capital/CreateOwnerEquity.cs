using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Capital;

/// <summary>Record money the owner put into or took out of a till.
/// ClientRef, when given, makes a save safe to send twice — a dropped connection, a repeated tap.</summary>
public sealed record CreateOwnerEquity(OwnerEquityDirection Direction, DateOnly Date, decimal Amount,
    Guid? FinancialAccountId, string? Note, Guid? ClientRef = null);
