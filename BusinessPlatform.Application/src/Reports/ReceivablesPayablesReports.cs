using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Reports;

/// <summary>
/// Two-sided statement: who owes us (receivables) and who we owe (payables),
/// with a total for each side.
/// </summary>
public sealed record PartyBalancesReport(
    IReadOnlyList<PartyBalanceRow> Receivables,
    IReadOnlyList<PartyBalanceRow> Payables,
    decimal TotalReceivable,
    decimal TotalPayable);

/// <summary>One party's outstanding amount split across ageing buckets, with
/// its total.</summary>
public sealed record AgeingRow(
    Guid PartyId,
    string Party,
    decimal Current,
    decimal Days31to60,
    decimal Days61to90,
    decimal Over90,
    decimal Total);

/// <summary>
/// Receivables or payables aged by days outstanding (0-30 / 31-60 / 61-90 /
/// 91+) at the as-of date, one report per kind, with per-bucket totals.
/// </summary>
public sealed record AgeingReport(
    DateOnly AsOf,
    string Kind,
    IReadOnlyList<AgeingRow> Rows,
    decimal Current,
    decimal Days31to60,
    decimal Days61to90,
    decimal Over90,
    decimal Total);
