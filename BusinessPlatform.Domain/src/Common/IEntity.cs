/*
 * Contract giving an entity a read-only Guid identity.
 */
namespace BusinessPlatform.Domain.Common;
public interface IEntity
{
    Guid Id { get; }
}
