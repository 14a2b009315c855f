/*
 * Immutable record types that carry data about a service's consumable materials and their cost,
 * provider commission balances, a commission payment request, and per-invoice-line provider
 * history, with value equality generated by the compiler.
 */
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Application.Services;

public sealed record ServiceConsumableDto(
    Guid ProductId, Guid? VariantId, string ProductName, string VariantName,
    decimal Qty, decimal UnitCost, decimal OnHand);

public sealed record ServiceConsumablesDto(
    Guid ServiceProductId, string ServiceName,
    decimal MaterialCost, IReadOnlyList<ServiceConsumableDto> Consumables);

public sealed record CommissionBalanceDto(
    Guid ProviderId, string ProviderName,
    decimal Earned, decimal Paid, decimal Outstanding);

/// <summary>
/// Callers may omit ClientRef, which then defaults to null; every other field must be given.
/// </summary>
public sealed record PayCommissionInput(
    Guid ProviderId,
    Guid FinancialAccountId,
    decimal Amount,
    DateOnly Date,
    string Note,
    Guid? ClientRef = null);

public sealed record ProviderHistoryRow(
    DateOnly Date,
    string InvoiceNumber,
    string ServiceName,
    decimal Qty,
    decimal LineTotal,
    decimal Commission);
