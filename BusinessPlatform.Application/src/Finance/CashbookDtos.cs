using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>One movement on the cash register.</summary>
public sealed record CashbookEntryDto(
    Guid Id,
    string Number,
    CashbookKind Kind,
    Guid CategoryId,
    string CategoryName,
    Guid FinancialAccountId,
    DateOnly Date,
    decimal Amount,
    decimal TaxAmount,
    string Note,
    DocumentStatus Status = DocumentStatus.Confirmed,
    Sales.DocumentLink Replaces = null,
    Sales.DocumentLink ReplacedBy = null,
    DateTimeOffset? CorrectedAtUtc = null,
    Guid? PartyId = null,
    DateOnly? CorrectsOn = null);

/// <summary>
/// Correct a filed cash receipt or expense with a new entry and an optional reason.
/// </summary>
public sealed record CorrectCashbookEntry(CreateCashbookEntry Entry, string Reason = null);

/// <summary>Count and totals of cashbook entries.</summary>
public sealed record CashbookSummaryDto(int Count, decimal Total, decimal Tax);
