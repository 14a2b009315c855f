/*
 * Holds a tax rate with its computation mode; rows can be soft-deleted or switched inactive.
 */
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Catalog;

/// <summary>Per-business tax preset.</summary>
public class TaxCode : TenantSoftDeleteEntity
{
    public string Name { get; set; } = null!;
    public decimal Rate { get; set; }
    public TaxComputation Computation { get; set; }
    public bool IsActive { get; set; } = true;
}
