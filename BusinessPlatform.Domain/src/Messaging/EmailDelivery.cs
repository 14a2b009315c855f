using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Messaging;

/// <summary>
/// One outbound mail and whether Brevo accepted it. Kept per recipient so the
/// cockpit can say what actually left the building: "50 sent, 50 accepted" is
/// a claim, Requested/Ok is the record.
/// </summary>
public class EmailDelivery : EntityBase
{
    /// <summary>
    /// Caller's kind string for the mail.
    /// </summary>
    public string Kind { get; set; }
    /// <summary>
    /// Whether Brevo accepted the mail.
    /// </summary>
    public bool Ok { get; set; }
    /// <summary>
    /// Defaults to creation time in UTC.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
