/*
 * Immutable record carrying a stock adjustment's id, number, warehouse, date, reason and line
 * count.
 */
using System;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Inventory;

public sealed record AdjustmentDto(
    Guid Id,
    string Number,
    Guid WarehouseId,
    DateOnly Date,
    AdjustmentReason Reason,
    int LineCount);
