namespace Aegis.Security.Core.Entities;

/// <summary>
/// Base of the stored Aegis rows: key, tenant, audit stamps and soft-delete flags, all filled by the
/// save interceptor.
/// </summary>
public abstract class AegisEntity<TKey>
{
    public TKey Id { get; set; } = default!;

    public Guid? TenantId { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public Guid? CreatedBy { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public Guid? UpdatedBy { get; set; }

    public byte[]? RowVersion { get; set; }

    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public Guid? DeletedBy { get; set; }
}
