using System;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>Aggregate totals for a payments selection, grouped by direction.</summary>
public sealed record PaymentSummaryDto(int Count, decimal MoneyIn, decimal MoneyOut);

/// <summary>A cheque (received or issued) with its due-date pressure.</summary>
public sealed record ChequeDto(Guid Id, string Number, PaymentDirection Direction,
    Guid? PartyId, string? PartyName, Guid FinancialAccountId, string? AccountName,
    decimal Amount, DateOnly PaymentDate, string? ChequeNo, string? ChequeBank,
    DateOnly ChequeDate, ChequeStatus Status, DateOnly? SettledOn,
    int DaysToDue, DocumentStatus PaymentStatus, decimal? BounceCharge = null);
