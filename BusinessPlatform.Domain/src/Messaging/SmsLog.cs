using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Messaging;

/// <summary>
/// Every platform-originated SMS attempt (success or failure), for the
/// Database → SMS tab. Control-plane rows read without a tenant filter;
/// tenant-originated mail is NotificationLog and is untouched by this.
/// </summary>
public class SmsLog : EntityBase
{
    /// <summary>
    /// When the SMS was attempted.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; }
    /// <summary>
    /// Which platform path sent the SMS.
    /// </summary>
    public SmsLogSource Source { get; set; }
    /// <summary>
    /// Owner linked to the send; may be null.
    /// </summary>
    public Guid? OwnerUserId { get; set; }
    /// <summary>
    /// Business linked to the send; may be null.
    /// </summary>
    public Guid? BusinessId { get; set; }
    /// <summary>The MSISDN actually used (normalized, +880…).</summary>
    public string? ToPhone { get; set; }
    /// <summary>
    /// The SMS text that was sent.
    /// </summary>
    public string Body { get; set; }
    /// <summary>
    /// SMS segments the message took.
    /// </summary>
    public int Segments { get; set; }
    /// <summary>
    /// Whether the provider accepted the SMS.
    /// </summary>
    public bool Success { get; set; }
    /// <summary>
    /// The provider's id for the message.
    /// </summary>
    public string? ProviderMessageId { get; set; }
    /// <summary>
    /// Raw error text from the provider.
    /// </summary>
    public string? Error { get; set; }
    /// <summary>Vendor reason mapped to a customer-facing category.</summary>
    public string? ErrorCode { get; set; }
    /// <summary>Gateway display name snapshot, for the per-vendor success rate.</summary>
    public string? Provider { get; set; }
}
