using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Messaging;

/// <summary>
/// Every transactional OTP / welcome / alert email attempt (success or failure),
/// recorded by SmtpEmailSender. Control-plane rows keyed by
/// purpose + recipient + outcome only — body text NEVER logged (the OTP arrives
/// as a raw 6-digit code in the BODY for Sign-up/Forgot-password). Background
/// marketing/announcement mail does NOT go through this path on purpose: it HAS
/// an in-app notification + email-delivery audit trail already, and would 10x
/// control-plane writes for zero debugging value.
/// </summary>
public class EmailLog : EntityBase
{
    /// <summary>
    /// When the send was attempted.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; }
    /// <summary>
    /// Which sending path produced the row.
    /// </summary>
    public EmailLogSource Source { get; set; }
    /// <summary>"OTP" / "Welcome" / "invoice" / "alert" — the caller's kind string,
    /// set by <c>EmailSenderProxy.BrevoSender.PurposeOf</c>/<c>KindOf</c> via an
    /// <c>AsyncLocal</c> stamp (no IEmailSender interface change).</summary>
    public string? Purpose { get; set; }
    /// <summary>The booking-code holder behind the send — null for individual-user
    /// emails (booking/sale/payment comms go to the recipient
    /// individually, not their company's account).</summary>
    public Guid? BusinessId { get; set; }
    /// <summary>
    /// Recipient address; no body is kept, because OTP codes travel in the body.
    /// </summary>
    public string ToAddress { get; set; }
    /// <summary>
    /// The subject line of the email.
    /// </summary>
    public string Subject { get; set; }
    /// <summary>ProviderResult.Ok — false covers both a Brevo/SMTP error and a
    /// thrown exception (the proxy maps both to a failure result, which the
    /// caller formats the same as a delivery failure).</summary>
    public bool Success { get; set; }
}
