using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Catalog;

public class Warehouse : TenantSoftDeleteEntity
{
    /// <summary>Nullable — null = a business-wide warehouse, a branch's FK otherwise.</summary>
    public Guid? BranchId { get; set; }
    /// <summary>
    /// IsDefault marks the default warehouse; IsActive hides a warehouse without deleting it.
    /// </summary>
    public string Name { get; set; } = null!;
    public string? Code { get; set; }
    public string? AddressLine { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
}
