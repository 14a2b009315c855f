/*
 * Tenant entity base that adds a deleted flag and an optional deletion timestamp.
 */
namespace BusinessPlatform.Domain.Common;

public abstract class TenantSoftDeleteEntity : TenantEntity, ISoftDelete
{
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAtUtc { get; set; }
}
