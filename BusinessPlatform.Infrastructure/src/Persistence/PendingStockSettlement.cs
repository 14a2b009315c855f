/*
 * Immutable value holding a date and amount, with an optional source type and id.
 */
namespace BusinessPlatform.Infrastructure.Persistence;

using BusinessPlatform.Domain.Enums;

public readonly record struct PendingStockSettlement(
    DateOnly Date,
    decimal Amount,
    AllocationTargetType? SourceType = null,
    Guid? SourceId = null);
