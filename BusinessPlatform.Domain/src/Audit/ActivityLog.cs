/*
 * One audit entry: the acting user, action name, optional entity type and id, JSON data, IP
 * address and time. BusinessId may be null.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Audit;
public class ActivityLog : EntityBase
{
    public Guid? BusinessId { get; set; }
    public Guid AegisUserId { get; set; }
    public string Action { get; set; } = default!;
    public string? EntityType { get; set; }
    public Guid? EntityId { get; set; }
    public string? DataJson { get; set; }
    public string? IpAddress { get; set; }
    public DateTimeOffset OccurredAtUtc { get; set; }
}
