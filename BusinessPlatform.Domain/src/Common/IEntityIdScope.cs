/*
 * Contract that hands out Guids per entity type and takes released ones back.
 */
namespace BusinessPlatform.Domain.Common;
public interface IEntityIdScope
{
    Guid Next(Type type);
    void Release(Type type, Guid id);
}
