using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;

namespace BusinessPlatform.Email;

/// <summary>
/// <see cref="IEmailSender"/> backed by SMTP with implicit TLS (port 465 by default).
/// Opens a fresh connection per send — clients connect maybe 100/day, so pooling
/// buys nothing and a per-tenant MailKit.SmtpClient is not thread-safe anyway.
/// </summary>
public sealed class SmtpEmailSender : IEmailSender
{
    private readonly EmailOptions              _options;
    private readonly ILogger<SmtpEmailSender>  _log;

    public SmtpEmailSender(IOptions<EmailOptions> options, ILogger<SmtpEmailSender> log)
    {
        _options = options.Value;
        _log     = log;
    }

    public async Task<bool> SendAsync(EmailMessage message, CancellationToken ct = default)
    {
        // Never hand a phone-number placeholder ('<digits>@wa.cytanex') to the SMTP server —
        // it answers "Recipient address rejected / need fully-qualified address" and the whole
        // reset/verify email fails. That address is a WhatsApp-only identifier, not a mailbox.
        if(message.To.Address.EndsWith(".cytanex", StringComparison.OrdinalIgnoreCase))
        {
            _log.LogDebug("Skipped email to an address that is not a mailbox.");
            return false;
        }

        MimeMessage mime = BuildMime(message);

        using var client = new SmtpClient();
        // The TLS library's strict certificate-revocation check fails on machines with no reachable
        // CA/OCSP endpoint (a corporate/offline network), and then MailKit reports the *TLS* error
        // instead of the real SMTP result. Certificate identity is still verified; revocation status
        // is just not required for a transactional email.
        client.CheckCertificateRevocation = false;

        // UseSsl picks implicit TLS at connect time; otherwise the connection is upgraded with
        // STARTTLS, so port must match the chosen mode.
        SecureSocketOptions secure = _options.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;

        try
        {
            await client.ConnectAsync(_options.Host, _options.Port, secure, ct);
            // Brevo requires XOAUTH2 for programmatic (SMTP-key) auth on port 587 and rejects it
            // there with 535; plain password auth is what makes it work. Prefer PLAIN/LOGIN and
            // keep XOAUTH2/others only as a last resort.
            foreach(string mechanism in client.AuthenticationMechanisms.ToArray())
            {
                if(mechanism is not ("LOGIN" or "PLAIN"))
                    client.AuthenticationMechanisms.Remove(mechanism);
            }
            // With no user configured, authentication is skipped entirely and the server must
            // accept unauthenticated submission.
            if(!string.IsNullOrWhiteSpace(_options.User))
                // Trim defensively: an API key copied with a stray space authenticates as 535 otherwise.
                await client.AuthenticateAsync(_options.User?.Trim(), _options.Password?.Trim(), ct);
            await client.SendAsync(mime, ct);
            // The quit flag sends QUIT before closing; a failure here lands in the catch and
            // reports the whole send as failed even though the message was already handed over.
            await client.DisconnectAsync(quit: true, ct);
            _log.LogInformation("Email sent to {To} (subject: {Subject}).", message.To.Address, message.Subject);
            return true;
        }
        catch(Exception ex)
        {
            _log.LogError(ex, "Failed to send email to {To} (subject: {Subject}) via {Host}:{Port} as user '{User}'. " +
                              "A 535 means the SMTP server rejected these credentials — verify the login/SMTP key.",
                message.To.Address, message.Subject, _options.Host, _options.Port, _options.User);
            // Email being down must not take the bot or API down — but the caller needs to know.
            return false;
        }
    }

    public async Task<IReadOnlyList<bool>> SendBatchAsync(IReadOnlyList<EmailMessage> messages, CancellationToken ct = default)
    {
        if(messages.Count == 0)
            return Array.Empty<bool>();
        // A single message goes through SendAsync so it gets the placeholder-address check and the
        // detailed failure log.
        if(messages.Count == 1)
            return new[] { await SendAsync(messages[0], ct) };

        // Every slot starts false, so an early return or a cancellation break leaves unsent
        // messages reported as not sent.
        var results = new bool[messages.Count];

        // One connect + authenticate covers every recipient; reconnecting between sends is what made
        // bulk telephone-number nudges needlessly slow.
        using var client = new SmtpClient();
        client.CheckCertificateRevocation = false;

        SecureSocketOptions secure = _options.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
        try
        {
            await client.ConnectAsync(_options.Host, _options.Port, secure, ct);
            foreach(string mechanism in client.AuthenticationMechanisms.ToArray())
            {
                if(mechanism is not ("LOGIN" or "PLAIN"))
                    client.AuthenticationMechanisms.Remove(mechanism);
            }
            if(!string.IsNullOrWhiteSpace(_options.User))
                await client.AuthenticateAsync(_options.User?.Trim(), _options.Password?.Trim(), ct);
        }
        catch(Exception ex)
        {
            _log.LogError(ex, "Failed to open an SMTP session with {Host}:{Port} for {Count} message(s).",
                _options.Host, _options.Port, messages.Count);
            // Session setup failed, so nothing was attempted and every result stays false.
            return results;
        }

        int sent = 0;
        for(int i = 0; i < messages.Count; i++)
        {
            try
            {
                // Unlike SendAsync, the batch loop has no ".cytanex" check; such addresses reach
                // the server and are recorded as rejected.
                await client.SendAsync(BuildMime(messages[i]), ct);
                results[i] = true;
                sent++;
            }
            catch(OperationCanceledException) when(ct.IsCancellationRequested)
            {
                // Only cancellation the caller asked for stops the loop; an
                // OperationCanceledException from elsewhere falls to the next handler and the
                // batch continues.
                break;
            }
            catch(Exception ex)
            {
                // One mailbox refusing the message must not abort the rest of the campaign.
                _log.LogWarning(ex, "Email to {To} was rejected during a batch send.", messages[i].To.Address);
            }
        }

        try
        {
            // CancellationToken.None lets the session close cleanly even after the caller's token
            // has fired.
            await client.DisconnectAsync(quit: true, CancellationToken.None);
        }
        catch(Exception ex)
        {
            _log.LogDebug(ex, "SMTP disconnect after a batch send failed.");
        }

        _log.LogInformation("Email batch: {Sent} of {Total} message(s) accepted.", sent, messages.Count);
        // results[i] corresponds to messages[i]; sent equals the number of true entries.
        return results;
    }

    private MimeMessage BuildMime(EmailMessage message)
    {
        var mime = new MimeMessage();
        mime.From.Add(new MailboxAddress(_options.FromName, _options.FromEmail));
        mime.To.Add(new MailboxAddress(message.To.Name ?? message.To.Address, message.To.Address));
        if(message.ReplyTo is not null)
            mime.ReplyTo.Add(new MailboxAddress(message.ReplyTo.Name ?? message.ReplyTo.Address, message.ReplyTo.Address));
        foreach(EmailAddress cc in message.Cc ?? Array.Empty<EmailAddress>())
            mime.Cc.Add(new MailboxAddress(cc.Name ?? cc.Address, cc.Address));
        foreach(EmailAddress bcc in message.Bcc ?? Array.Empty<EmailAddress>())
            mime.Bcc.Add(new MailboxAddress(bcc.Name ?? bcc.Address, bcc.Address));

        mime.Subject = message.Subject;

        var builder = new BodyBuilder
        {
            HtmlBody = message.HtmlBody,
            TextBody = message.TextBody ?? StripHtml(message.HtmlBody)
        };
        foreach(EmailAttachment attachment in message.Attachments ?? Array.Empty<EmailAttachment>())
            builder.Attachments.Add(attachment.FileName, attachment.Content,
                ContentType.Parse(attachment.ContentType));
        mime.Body = builder.ToMessageBody();
        return mime;
    }

    private static string StripHtml(string html)
    {
        // Good enough for a plain-text alternative; not a general HTML-to-text converter.
        string noTags = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", " ");
       // Decoding runs after tag removal so encoded "&lt;" and "&gt;" text is kept rather than
       // treated as tags.
       return System.Text.RegularExpressions.Regex.Replace(System.Net.WebUtility.HtmlDecode(noTags), @"\s+", " ").Trim();
    }
}
