/*
 * Base that adds UTC creation and update stamps with acting user ids; the update stamps are
 * nullable.
 */
namespace BusinessPlatform.Domain.Common;

public abstract class AuditableEntity : EntityBase, IAuditable
{
    public DateTimeOffset CreatedAtUtc { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset? UpdatedAtUtc { get; set; }
    public Guid? UpdatedByUserId { get; set; }
}
