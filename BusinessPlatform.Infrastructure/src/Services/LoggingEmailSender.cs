/*
 * Wraps another IEmailSender and records one EmailLog row per message after each single or batch
 * send, tagged from the EmailLogScope active in the caller's async flow. Results pass through
 * unchanged. If the inner sender throws, every message is logged as failed and the exception is
 * rethrown. Rows are written through a context resolved from a fresh DI scope, and a failure to
 * log only produces a warning.
 */
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class LoggingEmailSender : IEmailSender
{
    private readonly IEmailSender _inner;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<LoggingEmailSender> _log;

    public LoggingEmailSender(IEmailSender inner, IServiceScopeFactory scopes, ILogger<LoggingEmailSender> log)
    {
        _inner = inner;
        _scopes = scopes;
        _log = log;
    }

    public async Task<bool> SendAsync(EmailMessage message, CancellationToken ct = default)
    {
        bool ok;
        try
        {
            ok = await _inner.SendAsync(message, ct);
        }
        catch
        {
            await WriteAsync([message], [false]);
            throw;
        }
        await WriteAsync([message], [ok]);
        return ok;
    }

    public async Task<IReadOnlyList<bool>> SendBatchAsync(IReadOnlyList<EmailMessage> messages, CancellationToken ct = default)
    {
        IReadOnlyList<bool> results;
        try
        {
            results = await _inner.SendBatchAsync(messages, ct);
        }
        catch
        {
            await WriteAsync(messages, [.. messages.Select(_ => false)]);
            throw;
        }

        await WriteAsync(messages, results);
        return results;
    }

    private async Task WriteAsync(IReadOnlyList<EmailMessage> messages, IReadOnlyList<bool> results)
    {
        // An empty batch opens no scope and writes nothing.
        if (messages.Count == 0) return;

        // Read here, still inside the caller's async flow, so the tag set by EmailLogScope.Begin
        // applies.
        var tag = EmailLogScope.Value;
        try
        {
            await using var scope = _scopes.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var now = DateTimeOffset.UtcNow;
            // Without a tag, rows are marked Other with no purpose and no business id.
            var source = tag?.Source ?? EmailLogSource.Other;
            for (var i = 0; i < messages.Count; i++) // batch order == caller order
            {
                db.EmailLogs.Add(new EmailLog
                {
                    CreatedAtUtc = now,
                    Source = source,
                    Purpose = Cut(tag?.Purpose, 60),
                    BusinessId = tag?.BusinessId,
                    ToAddress = Cut(messages[i].To.Address, 256),
                    // Subjects of onboarding invites are not stored (the column takes no null).
                    Subject = source == EmailLogSource.Account
                        ? ""
                        : Cut(messages[i].Subject, 200),
                    Success = i < results.Count && results[i],
                });
            }
            // CancellationToken.None lets the log rows be saved even when the send itself was
            // cancelled.
            await db.SaveChangesAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Swallowed, so logging never changes the send result or replaces an exception being
            // rethrown.
            _log.LogWarning(ex, "Could not write {Count} email log row(s).", messages.Count);
        }
    }

    /// <summary>
    /// Truncates to max characters, e.g. a 300-character address is cut to 256, and null passes
    /// through.
    /// </summary>
    private static string? Cut(string? s, int max) => s is null ? null : s.Length <= max ? s : s[..max];
}
