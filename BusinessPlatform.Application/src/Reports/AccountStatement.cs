using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Reports;

/// <summary>One line of a customer's statement of account.</summary>
public sealed record StatementRow(
    DateOnly Date, string DocType, string Number, decimal Debit, decimal Credit, decimal Running, Guid DocumentId,
    DateTimeOffset At = default, decimal CashSettled = 0m,
    StatementEmi? Emi = null, decimal? CollectableDue = null, bool Wholesale = false,
    DocumentLink? Replaces = null, CourierParcelSummary? Parcel = null,
    IReadOnlyList<UnitQty>? TotalQty = null,
    string? ChequeNo = null, ChequeStatus? ChequeStatus = null,
    string? Currency = null, decimal? ForeignAmount = null, decimal? ExchangeRate = null,
    int? DeliveryStage = null,
    int? AgentKind = null);

/// <summary>A customer's balance for one non-base currency.</summary>
public sealed record ForeignBalance(string Currency, decimal Owed);

/// <summary>The instalment leg of a financed sale on a statement row.</summary>
public sealed record StatementEmi(int Months, bool Down = false, int From = 0, int To = 0);
