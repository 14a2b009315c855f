/*
 * Sends notifications by e-mail only. Other channels get an unsupported failure, and e-mail
 * requests are checked, given a subject and an HTML-encoded body, then handed to the injected
 * e-mail sender. Single sends return one result. Batch sends check each message, send only the
 * valid ones in one batch call, and write each outcome back to its message's original position.
 * Failures are returned as result text, and rejected mail is logged as a warning.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Email;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// E-mail-only sender. Every channel other than e-mail is reported as unsupported.
/// </summary>
public sealed class FallbackNotificationSender : INotificationSender
{
    private readonly IEmailSender _email;
    private readonly ILogger<FallbackNotificationSender> _log;

    public FallbackNotificationSender(IEmailSender email, ILogger<FallbackNotificationSender> log)
    {
        _email = email;
        _log   = log;
    }

    public async Task<NotificationSendResult> SendAsync(
        NotificationChannel channel, string to, string subject, string body, CancellationToken ct)
    {
        // The channel is checked first, so a non-email request with a blank recipient still gets
        // the unsupported message, not the missing-address one.
        if (channel != NotificationChannel.Email) return Unsupported(channel);
        if (string.IsNullOrWhiteSpace(to))        return new(false, null, "No e-mail address for this recipient.");
        if (string.IsNullOrWhiteSpace(body))      return new(false, null, "The message is empty.");

        var ok = await _email.SendAsync(new EmailMessage
        {
            To       = new EmailAddress(to.Trim()),
            Subject  = SubjectFor(subject, body),
            HtmlBody = Html(body),
            TextBody = body,
        }, ct);

        if (!ok) _log.LogWarning("Notification e-mail to {To} was not accepted by the mail server.", to);
        return ok ? new(true, null, null) : new(false, null, "The e-mail could not be sent. Check the mail settings and try again.");
    }

    public async Task<IReadOnlyList<NotificationSendResult>> SendBatchAsync(
        NotificationChannel channel, IReadOnlyList<OutboundMessage> messages, CancellationToken ct)
    {
        if (channel != NotificationChannel.Email)
            return Enumerable.Repeat(Unsupported(channel), messages.Count).ToArray();
        if (messages.Count == 0) return System.Array.Empty<NotificationSendResult>();

        var results = new NotificationSendResult[messages.Count];
        var outbound = new List<EmailMessage>(messages.Count);
        // For each queued e-mail, this records the position of its source message. For example, if
        // message 1 of 0..2 is blank, outbound holds messages 0 and 2 and indexOf holds [0, 2].
        var indexOf  = new List<int>(messages.Count);

        for (var i = 0; i < messages.Count; i++)
        {
            var (to, subject, body) = messages[i];
            if (string.IsNullOrWhiteSpace(to))       results[i] = new(false, null, "No e-mail address for this recipient.");
            else if (string.IsNullOrWhiteSpace(body)) results[i] = new(false, null, "The message is empty.");
            else
            {
                outbound.Add(new EmailMessage
                {
                    To       = new EmailAddress(to.Trim()),
                    Subject  = SubjectFor(subject, body),
                    HtmlBody = Html(body),
                    TextBody = body,
                });
                indexOf.Add(i);
            }
        }
        // If every message failed the checks, the batch call is skipped, because every slot in
        // results is already filled.
        if (outbound.Count == 0) return results;

        var accepted = await _email.SendBatchAsync(outbound, ct);
        var failed = 0;
        for (var j = 0; j < indexOf.Count; j++)
        {
            // accepted[j] is read as the outcome of outbound[j], so the batch sender's flags are
            // taken to follow the order of the list passed in.
            var ok = accepted[j];
            if (!ok) failed++;
            results[indexOf[j]] = ok ? new(true, null, null) : new(false, null, "The e-mail could not be sent.");
        }
        if (failed > 0) _log.LogWarning("{Failed} of {Total} campaign e-mail(s) were not accepted.", failed, outbound.Count);
        return results;
    }

    /// <summary>
    /// Only WhatsApp gets tailored guidance. Any other channel is named through the enum's text
    /// form.
    /// </summary>
    private static NotificationSendResult Unsupported(NotificationChannel channel) =>
        new(false, null, channel == NotificationChannel.WhatsApp
            ? "WhatsApp messaging is not connected. Open the customer and use Send ▸ reminder, which opens WhatsApp directly."
            : $"The {channel} channel is not available.");

    /// <summary>
    /// Derive a subject when the caller did not supply one: the body's first line,
    /// shortened to fit.
    /// </summary>
    internal static string SubjectFor(string? subject, string body)
    {
        if (!string.IsNullOrWhiteSpace(subject)) return subject.Trim();
        // A split limit of 2 stops at the first newline. Trim also removes the '\r' left by a
        // "\r\n" ending.
        var firstLine = body.Split('\n', 2)[0].Trim();
        if (firstLine.Length == 0) return "Message";
        // A 100-character line becomes its first 77 characters, with trailing spaces removed, plus
        // an ellipsis, so it is at most 78 characters. A line of exactly 78 characters is kept
        // whole.
        return firstLine.Length <= 78 ? firstLine : firstLine[..77].TrimEnd() + "…";
    }

    /// <summary>
    /// Wrap a plain-text body as HTML.
    /// </summary>
    internal static string Html(string body) =>
        "<p style=\"font-family:system-ui,Segoe UI,Arial,sans-serif;font-size:15px;line-height:1.6\">" +
        System.Net.WebUtility.HtmlEncode(body).Replace("\r\n", "\n").Replace("\n", "<br>") +
        "</p>";
}
