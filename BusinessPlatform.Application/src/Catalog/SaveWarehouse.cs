/*
 * Warehouse save input; defaults leave it active, non-default, unshared and without branch.
 */
namespace BusinessPlatform.Application.Catalog;

public sealed record SaveWarehouse(
    string Name,
    string Code,
    string AddressLine,
    bool IsDefault = false,
    bool IsActive = true,
    Guid? BranchId = null,
    bool Shared = false);
