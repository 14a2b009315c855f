using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Email;

/// <summary>
/// Fallback <see cref="IEmailSender"/> registered instead of <see cref="SmtpEmailSender"/> when
/// no SMTP host is configured. Logs and returns false so flows degrade gracefully in dev/test.
/// </summary>
public sealed class NullEmailSender : IEmailSender
{
    private readonly ILogger<NullEmailSender> _log;

    public NullEmailSender(ILogger<NullEmailSender> log) => _log = log;

    /// <summary>
    /// Always reports failure so callers follow the same path as a refused send.
    /// </summary>
    public Task<bool> SendAsync(EmailMessage message, CancellationToken ct = default)
    {
        _log.LogWarning("Email NOT sent (SMTP not configured). To={To} Subject={Subject}",
            message.To.Address, message.Subject);
        return Task.FromResult(false);
    }

    public Task<IReadOnlyList<bool>> SendBatchAsync(IReadOnlyList<EmailMessage> messages, CancellationToken ct = default)
    {
        foreach(EmailMessage message in messages)
            _log.LogWarning("Email NOT sent (SMTP not configured). To={To} Subject={Subject}", message.To.Address, message.Subject);
        // A new bool array is all false, giving one "not sent" outcome per message in the given
        // order; an empty list yields an empty array.
        return Task.FromResult<IReadOnlyList<bool>>(new bool[messages.Count]);
    }
}
