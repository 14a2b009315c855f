/*
 * Contract exposing the current business id and whether one is set.
 */
namespace BusinessPlatform.Domain.Common;
public interface ITenantContext
{
    Guid BusinessId { get; }
    bool HasTenant { get; }
}
