namespace BusinessPlatform.Email;

/// <summary>Sends transactional email via SMTP.</summary>
public interface IEmailSender
{
    /// <summary>Sends the message. Returns false (and logs) rather than throwing when the
    /// mail server refuses the message, so a flaky SMTP connection never breaks a request.</summary>
    Task<bool> SendAsync(EmailMessage message, CancellationToken ct = default);

    /// <summary>
    /// Sends many messages over ONE SMTP connection. Opening a fresh connection — TCP, TLS
    /// (5–15 s on an uplink) and SMTP authentication — per recipient is what made a 100-recipient
    /// mass email take 20+ minutes while contacts added seconds earlier arrived almost at once.
    /// Returns one outcome per message, in the order given.
    /// </summary>
    Task<IReadOnlyList<bool>> SendBatchAsync(IReadOnlyList<EmailMessage> messages, CancellationToken ct = default);
}

/// <summary>Produces the subject and HTML body for a transactional email from a template.</summary>
public interface IEmailTemplateRenderer
{
    /// <param name="tokens">Values substituted into the template, e.g. VERIFY_URL, OTP_CODE, USER_NAME.</param>
    /// <param name="language">"id" or "en"; null uses the default (English).</param>
    RenderedEmail Render(EmailTemplate template, IReadOnlyDictionary<string, string> tokens, string? language = null);
}
