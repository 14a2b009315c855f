/*
 * Carries one stock movement for sync, with the variant and source document fields allowed to be
 * null.
 */
using System;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sync;

/// <summary>
/// Being a record, two instances are equal only when every field, Id included, matches.
/// </summary>
public sealed record SyncStockMovement(
    Guid Id,
    Guid ProductId,
    Guid? VariantId,
    Guid WarehouseId,
    StockMovementType MovementType,
    decimal QtyBaseDelta,
    decimal RunningQty,
    DateTimeOffset OccurredAtUtc,
    AllocationTargetType? SourceDocumentType,
    Guid? SourceDocumentId);
