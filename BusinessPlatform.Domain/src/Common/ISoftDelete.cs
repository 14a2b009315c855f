/*
 * Contract for soft deletion: a deleted flag plus an optional deletion timestamp.
 */
namespace BusinessPlatform.Domain.Common;
public interface ISoftDelete
{
    bool IsDeleted { get; set; }
    DateTimeOffset? DeletedAtUtc { get; set; }
}
