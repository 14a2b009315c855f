/*
 * Records a part number of a command applied for a business, together with the time it was
 * applied.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Desktop;

public class DesktopSyncReceipt : EntityBase
{
    public Guid CommandId { get; set; }
    public int Part { get; set; }
    public Guid BusinessId { get; set; }
    public DateTimeOffset AppliedAtUtc { get; set; }
}
