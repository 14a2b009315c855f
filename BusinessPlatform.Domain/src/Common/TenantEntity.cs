/*
 * Auditable entity base that ties each row to one business through BusinessId.
 */
namespace BusinessPlatform.Domain.Common;

public abstract class TenantEntity : AuditableEntity, ITenantEntity
{
    public Guid BusinessId { get; set; }
}
