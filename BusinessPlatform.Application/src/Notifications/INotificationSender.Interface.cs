using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Notifications;

/// <summary>Outbound transport for messages and reminders. A single abstraction so the concrete gateway
/// (SMS provider, SMTP, WhatsApp Business API) can be wired up later without changing any caller. Sends are best-effort and
/// <b>never throw</b> — a provider outage or an unwired transport must not fail the business operation that triggered the message
/// (recording an offline payment, completing a delivery …). Callers either ignore the result or use it only for display.</summary>
public interface INotificationSender
{
    /// <summary>Send one message over a channel: in-app notifications and offline SMS/WhatsApp handoff rows succeed up front, and
    /// e-mail goes out over SMTP synchronously.</summary>
    Task<NotificationSendResult> SendAsync(NotificationChannel channel, string to, string? subject, string? body, CancellationToken ct);

    /// <summary>Send many messages over a channel — one outcome per input, in the same order (best-effort, never throws).</summary>
    Task<IReadOnlyList<NotificationSendResult>> SendBatchAsync(NotificationChannel channel, IReadOnlyList<OutboundMessage> messages, CancellationToken ct);
}
