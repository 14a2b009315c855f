namespace BusinessPlatform.Application.Abstractions;

/// <param name="PartyId">The counterparty this line is for — required on receivable/payable control accounts.</param>
public readonly record struct JournalLineInput(
    Guid AccountId,
    decimal Debit,
    decimal Credit,
    Guid? PartyId = null,
    string? Memo = null);
