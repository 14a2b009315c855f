/*
 * Immutable records that carry dashboard data: account balances, top products, monthly sales and
 * purchase trend points, and transaction rows, with the Sales import supplying the DocumentLink
 * type used by transaction rows.
 */
using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Application.Dashboard;

/// <summary>
/// Shared and Provider have defaults, so callers may omit them.
/// </summary>
public sealed record AccountBalance(Guid Id, string Name, int Type, decimal Balance,
    bool Shared = false, string? Provider = null);
public sealed record TopProduct(Guid ProductId, string Name, decimal Amount, decimal Qty, string? ImageUrl);
public sealed record TrendPoint(DateOnly Month, decimal Sales, decimal Purchase);

/// <summary>
/// Every parameter after Amount has a default, so callers can stop after Amount.
/// </summary>
public sealed record DashboardTxn(Guid Id, string DocKind, DateOnly Date, string Number, string Party,
    decimal Amount, DateTimeOffset? Time = null, string? Status = null, decimal? Due = null,
    bool Online = false, bool Emi = false, bool Wholesale = false,
    DocumentLink? Replaces = null, string? Method = null, int? DeliveryStage = null);
