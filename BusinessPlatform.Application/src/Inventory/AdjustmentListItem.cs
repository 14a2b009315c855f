/*
 * Immutable list row for one stock adjustment, adding quantity and value deltas, note, creation
 * time, creator and reversal links.
 */
using System;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Inventory;

/// <summary>
/// The last four parameters default to null or zero, so callers may omit them.
/// </summary>
public sealed record AdjustmentListItem(
    Guid Id,
    string Number,
    Guid WarehouseId,
    DateOnly Date,
    AdjustmentReason Reason,
    int LineCount,
    decimal QtyDelta,
    decimal ValueDelta,
    string? Note,
    DateTimeOffset CreatedAtUtc,
    string? CreatedByName,
    string? ReversedByNumber = null,
    string? ReversesNumber = null,
    string? FirstProductName = null,
    int OtherProductCount = 0);
