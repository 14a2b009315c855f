/*
 * Immutable records that carry agent transaction summary figures: overall count, amount and fee
 * totals, with optional breakdowns by transaction kind and by float account.
 */
namespace BusinessPlatform.Application.Agent;

public sealed record AgentFloatDeferred(Guid FloatAccountId, string? Name, decimal Amount);

public sealed record AgentKindTotal(Domain.Enums.AgentTxnKind Kind, int Count, decimal Amount, decimal Fee);

public sealed record AgentFloatTotal(Guid FloatAccountId, string? Name, int Type,
    string? Provider, int Count, decimal Amount, decimal Fee);

/// <summary>
/// Only Count, TotalAmount and TotalFee must be given; every other figure defaults to zero and each
/// breakdown list defaults to null, so readers must handle a null list.
/// </summary>
public sealed record AgentSummaryDto(
    int Count,
    decimal TotalAmount,
    decimal TotalFee,
    decimal CashIn = 0,
    decimal CashOut = 0,
    decimal FloatIn = 0,
    decimal FloatOut = 0,
    IReadOnlyList<AgentKindTotal>? ByKind = null,
    IReadOnlyList<AgentFloatTotal>? ByFloat = null,
    decimal DueGiven = 0,
    decimal DiscountGiven = 0,
    decimal DsrIn = 0,
    decimal DsrOut = 0,
    decimal DsrCommission = 0,
    decimal DsrCharges = 0,
    decimal CommissionReleased = 0,
    IReadOnlyList<AgentFloatDeferred>? DeferredByFloat = null,
    decimal OfferCashback = 0);
