/*
 * Stores a byte snapshot taken for a business and licence, with the replacing user and the time it
 * was taken.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Desktop;

public class DesktopLinkBackup : EntityBase
{
    public Guid BusinessId { get; set; }
    public Guid LicenseId { get; set; }
    public Guid ReplacedByUserId { get; set; }
    public DateTimeOffset TakenAtUtc { get; set; }
    /// <summary>
    /// Snapshot starts as an empty array, never null.
    /// </summary>
    public byte[] Snapshot { get; set; } = [];
}
