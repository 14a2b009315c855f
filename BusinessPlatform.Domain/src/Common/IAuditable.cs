/*
 * Contract for who created and last updated an entity, and when; the update pair is nullable.
 */
namespace BusinessPlatform.Domain.Common;
public interface IAuditable
{
    DateTimeOffset CreatedAtUtc { get; set; }
    Guid CreatedByUserId { get; set; }
    DateTimeOffset? UpdatedAtUtc { get; set; }
    Guid? UpdatedByUserId { get; set; }
}
