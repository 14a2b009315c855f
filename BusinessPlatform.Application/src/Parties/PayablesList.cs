using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BusinessPlatform.Application.Parties;

/// <summary>
/// The creditor-side note — everything this shop owes.
/// <c>Today</c> is the date the page was generated for.
/// </summary>
public sealed record PayablesList(
    DateOnly Today,
    IReadOnlyList<PayableRow> Rows,
    int CreditorCount,
    decimal TotalOwed,
    bool Truncated);
