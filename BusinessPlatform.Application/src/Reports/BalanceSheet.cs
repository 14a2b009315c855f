using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Reports;

/// <summary>One account's balance on a point-in-time balance sheet.</summary>
public sealed record BalanceSheetLine(
    Guid AccountId,
    string Code,
    string Name,
    decimal Amount);

/// <summary>
/// What we own and what is ours — the position at an as-of date.
/// </summary>
/// <list type="bullet">
/// <item><c>Assets</c> — the asset accounts and their total.</item>
/// <item><c>Liabilities</c> — the liability accounts and their total.</item>
/// <item><c>Equity</c> — the equity accounts, with retained earnings and the equity total.</item>
/// </list>
public sealed record BalanceSheetReport(
    DateOnly AsOf,
    IReadOnlyList<BalanceSheetLine> Assets,
    decimal TotalAssets,
    IReadOnlyList<BalanceSheetLine> Liabilities,
    decimal TotalLiabilities,
    IReadOnlyList<BalanceSheetLine> Equity,
    decimal RetainedEarnings,
    decimal TotalEquity,
    decimal TotalLiabilitiesAndEquity,
    bool IsBalanced);
