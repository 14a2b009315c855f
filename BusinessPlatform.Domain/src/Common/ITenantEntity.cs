/*
 * An entity tied to a business through a settable BusinessId.
 */
namespace BusinessPlatform.Domain.Common;
public interface ITenantEntity : IEntity
{
    Guid BusinessId { get; set; }
}
