namespace BusinessPlatform.Application.Catalog;

/// <summary>A warehouse (stock-holding location).</summary>
public sealed record WarehouseDto(
    Guid Id,
    string Name,
    string Code,
    string AddressLine,
    bool IsDefault,
    bool IsActive,
    Guid? BranchId = null);
