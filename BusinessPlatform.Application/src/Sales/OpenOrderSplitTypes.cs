using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Sales;

/// <summary>One moved line of a partial-lot split: the line's Id and the quantity moved.</summary>
public sealed record SplitLine(string LineId, decimal Qty);

/// <summary>Partial-lot split command: the new child's Id, the expected version and the
/// moved lines.</summary>
public sealed record SplitOpenOrder(
    Guid NewId,
    long Version,
    IReadOnlyList<SplitLine> Moves,
    // Optional label for the new child order.
    string? NewLabel = null,
    // Optional source-kept / moved volumes.
    decimal? KeptTotal = null,
    decimal? MovedTotal = null);

/// <summary>Partial-lot split result: the source order and the new child order, if any.</summary>
public sealed record OpenOrderSplitResult(OpenOrderDto Source, OpenOrderDto? Moved);

/// <summary>
/// Split outcome holding the source order and the optional new child order, like
/// OpenOrderSplitResult, plus Stale to flag that the request's expected version was out of date;
/// Moved may be null.
/// </summary>
public sealed record OpenOrderSplitOutcome(OpenOrderDto Source, OpenOrderDto? Moved, bool Stale);
