using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BusinessPlatform.Application.Parties;

/// <summary>
/// The Daily Collection List — the collector's street sheet.
/// Debtors are not grouped alphabetically here; they are grouped by when
/// the money is due, because that is the order a collector actually
/// works: who owes us TODAY, then who owes us but has no date agreed,
/// then who is simply slow.
///
/// Every debtor lands in exactly one bucket, so the sections always sum
/// to TotalDue.
/// </summary>
public sealed record CollectionList(
    DateOnly Today,
    IReadOnlyList<CollectionRow> DueToday,
    IReadOnlyList<CollectionRow> NoDate,
    IReadOnlyList<CollectionRow> Later,
    int DebtorCount,
    decimal TotalDue,
    bool Truncated);
