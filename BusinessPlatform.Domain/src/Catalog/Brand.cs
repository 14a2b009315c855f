/*
 * Catalogue brand record, scoped to one business and soft-deletable.
 */
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Catalog;

public class Brand : TenantSoftDeleteEntity
{
    public string Name { get; set; } = null!;
    public bool IsActive { get; set; } = true;
}
