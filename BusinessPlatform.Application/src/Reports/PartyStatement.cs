using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Reports;

/// <summary>Per-document-kind footing of the period movements — count, debit and credit.</summary>
public sealed record StatementKindTotal(string DocType, int Count, decimal Debit, decimal Credit);

/// <summary>
/// A party's ledger over a period — the movements with their opening and closing balance.
/// </summary>
public sealed record PartyStatement(
    Guid PartyId,
    string Party,
    decimal OpeningBalance,
    decimal ClosingBalance,
    IReadOnlyList<StatementRow> Rows,
    bool IsWalkIn = false,
    IReadOnlyList<ForeignBalance>? ForeignBalances = null,
    IReadOnlyList<StatementKindTotal>? Totals = null,
    int RowCount = 0,
    bool TooLong = false);
