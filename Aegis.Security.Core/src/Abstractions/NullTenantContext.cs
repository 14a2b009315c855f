/*
 * Tenant context that reports no tenant, always returning a null TenantId.
 */
namespace Aegis.Security.Core.Abstractions;

public sealed class NullTenantContext : ITenantContext
{
    public Guid? TenantId => null;
}
