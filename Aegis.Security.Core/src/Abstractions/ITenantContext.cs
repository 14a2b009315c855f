namespace Aegis.Security.Core.Abstractions;

/// Multi-tenancy abstraction. The default NullTenantContext returns null (single-tenant).
public interface ITenantContext
{
    /// <summary>
    /// Null means single-tenant operation.
    /// </summary>
    Guid? TenantId { get; }
}
