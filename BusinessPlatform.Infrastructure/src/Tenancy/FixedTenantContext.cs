using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Infrastructure.Tenancy;

/// <summary>
/// A tenant and user fixed at construction, for work that runs without a live HTTP request.
/// </summary>
public sealed class FixedTenantContext : ITenantContext, ICurrentUser
{
    public FixedTenantContext(Guid businessId, Guid userId)
    {
        BusinessId = businessId;
        UserId = userId;
    }

    public Guid BusinessId { get; }

    public Guid UserId { get; }

    /// <summary>
    /// Guid.Empty for either id means no tenant or no signed-in user, as in the HTTP-based
    /// contexts.
    /// </summary>
    public bool HasTenant => BusinessId != Guid.Empty;

    public bool IsAuthenticated => UserId != Guid.Empty;
}
