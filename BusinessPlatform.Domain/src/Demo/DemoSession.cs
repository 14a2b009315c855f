/*
 * Records a demo session that ties a user to a business and a trade, with creation and expiry
 * times and an optional IP address.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Demo;

public class DemoSession : EntityBase
{
    public Guid UserId { get; set; }
    public Guid BusinessId { get; set; }
    public string Trade { get; set; } = default!;
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public string? IpAddress { get; set; }
}
