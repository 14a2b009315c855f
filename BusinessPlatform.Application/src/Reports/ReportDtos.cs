using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Reports;

/// <summary>One month's turnover for a party: value of sales & purchases,
/// and money received from / paid to them.</summary>
public sealed record PartyMonthRow(string Month, decimal Sold, decimal Bought, decimal Received, decimal Paid);

/// <summary>A single trial-balance line at an account level.</summary>
public sealed record TrialBalanceRow(Guid AccountId, string Code, string Name, decimal Debit, decimal Credit);

/// <summary>Trial balance as at a date.</summary>
public sealed record TrialBalanceReport(
    DateOnly AsOf, IReadOnlyList<TrialBalanceRow> Rows, decimal TotalDebit, decimal TotalCredit, decimal? Difference = null);

/// <summary>One account's amount in a profit-and-loss section.</summary>
public sealed record ProfitAndLossLine(string Group, Guid AccountId, string Account, decimal Amount);

/// <summary>Profit and loss for a date range.</summary>
public sealed record ProfitAndLossReport(
    DateOnly From, DateOnly To,
    IReadOnlyList<ProfitAndLossLine> Income, decimal TotalIncome,
    IReadOnlyList<ProfitAndLossLine> Expense, decimal TotalExpense,
    decimal NetProfit);
