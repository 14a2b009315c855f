namespace BusinessPlatform.Domain.Entities.Identity;

/// <summary>
/// Base of the vehicle module's entities (users, vehicles, assignments). It carries the columns
/// their tables were created with: active and soft-delete flags and who/when stamps. The
/// platform's own entities use <see cref="BusinessPlatform.Domain.Common.AuditableEntity"/>.
/// </summary>
public abstract class AuditableEntity : BusinessPlatform.Domain.Common.EntityBase
{
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Guid? CreatedByUserId { get; set; }
    public DateTime? LastModifiedAt { get; set; }
    public Guid? LastModifiedByUserId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public Guid? DeletedByUserId { get; set; }
}
