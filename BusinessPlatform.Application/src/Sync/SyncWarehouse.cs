/*
 * Immutable sync record of a warehouse; BranchId may be omitted and then defaults to null.
 */
namespace BusinessPlatform.Application.Sync;

public sealed record SyncWarehouse(
    Guid Id,
    string Name,
    string? Code,
    bool IsDefault,
    bool IsActive,
    bool IsDeleted,
    Guid? BranchId = null);
