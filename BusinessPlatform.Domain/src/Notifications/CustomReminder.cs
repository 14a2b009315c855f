using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>
/// One free-text reminder a tenant user schedules for themselves ("call a customer
/// about the website quote on Friday"). Scheduled in Tools → Reminders → Custom;
/// each daily job run fires every <see cref="ReminderStatus.Scheduled"/> row with
/// <see cref="RemindOn"/> ≤ today: web-push to the tenant's own users, an email
/// to the profile address plus any addresses they typed in, and an SMS when a
/// party is attached and it has a phone number.
/// </summary>
public class CustomReminder : TenantEntity
{
    /// <summary>Short headline — what the user reads first in the notification.</summary>
    public string Title { get; set; }
    /// <summary>Optional longer note appended to the message body.</summary>
    public string? Note { get; set; }
    /// <summary>Optional counterparty — adds their SMS fan-out when they have a phone.</summary>
    public Guid? PartyId { get; set; }
    /// <summary>The tenant-local date to fire on (today or later at scheduling time).</summary>
    public DateOnly RemindOn { get; set; }
    /// <summary>
    /// Only Scheduled rows are picked up by the daily job, and it fires one when RemindOn is today
    /// or earlier.
    /// </summary>
    public ReminderStatus Status { get; set; }
    /// <summary>Set when the job fires it (Sent or Failed).</summary>
    public DateTimeOffset? SentAtUtc { get; set; }
    /// <summary>Optional sales invoice line this reminder belongs to.</summary>
    public Guid? SalesInvoiceLineId { get; set; }
    /// <summary>Optional sales invoice this reminder belongs to.</summary>
    public Guid? SalesInvoiceId { get; set; }
}
