using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// A single row of the SMS studio usage / ledger screen.
/// </summary>
public sealed record SmsCreditEntryDto(
    Guid Id,
    SmsCreditKind Kind,
    int Credits,
    int BalanceAfter,
    string Note,
    DateTimeOffset CreatedAtUtc);
