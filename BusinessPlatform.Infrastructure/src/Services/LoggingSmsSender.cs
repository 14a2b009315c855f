using System.Text.RegularExpressions;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Ambient description of the SMS being sent - who/what asked, so the <see cref="SmsLog"/>
/// row can say which business it belongs to and which staff member sent it. Nothing is
/// handed in per message.
/// </summary>
/// <remarks>
/// An `AsyncLocal` rides the async call stack, which is exactly how far one request or
/// one recipient-loop iteration reaches - including the awaits inside it. No scope set
/// by the caller simply means `Source: Unknown` and no staff/business attribution: a
/// background sender does not have to know this class exists.
/// </remarks>
public static class SmsLogScope
{
    internal sealed record Tag(
        SmsLogSource Source,
        Guid? OwnerUserId,
        Guid? BusinessId,
        bool Sticky);

    // AsyncLocal, disposed back to its previous value: scopes may nest and must not
    // leak past the scope that set them.
    private static readonly AsyncLocal<Tag?> Current = new();

    internal static Tag? Value => Current.Value;

    /// <summary>
    /// Marks the SMS sent in this scope: `Source` says why it was sent, and
    /// OwnerUserId/BusinessId attribute it. All optional, since call sites that
    /// cannot say are still better logged than not logged at all.
    /// </summary>
    /// <remarks>
    /// `Sticky` wins over nesting: while a sticky scope is active, nested scopes do not
    /// replace its tag. Non-sticky scopes follow the "innermost scope wins" rule.
    /// </remarks>
    public static IDisposable Begin(
        SmsLogSource source,
        Guid? ownerUserId = null,
        Guid? businessId = null,
        bool sticky = false)
    {
        // Under a sticky outer scope, the new tag is discarded entirely, including its own Sticky
        // flag. Disposing then sets the same outer tag again, which leaves it unchanged.
        var outer = Current.Value;
        if (outer is { Sticky: true })
        {
            // Keep the outer tag; the sticky scope's intent wins.
            return new Restore(outer);
        }
        // Setting an AsyncLocal inside an async method is not visible to the caller after it
        // returns. Begin itself is synchronous, so the tag stays visible to the code that called
        // Begin.
        Current.Value = new Tag(source, ownerUserId, businessId, sticky);
        return new Restore(outer);
    }

    private sealed class Restore : IDisposable
    {
        private readonly Tag? _outer;

        public Restore(Tag? outer)
        {
            _outer = outer;
        }

        /// <summary>
        /// This restores the tag captured at Begin, not the current one. Scopes disposed out of
        /// order can therefore bring back a tag that an inner scope had replaced.
        /// </summary>
        public void Dispose() => Current.Value = _outer;
    }
}

/// <summary>
/// `ISmsSender` decorator that writes one `SmsLog` row per message handed to the
/// provider, after the send: the provider's answer must be known, so the log cannot
/// be written first.
/// </summary>
/// <remarks>
/// The write opens its own `AppDbContext` in a fresh scope (`IServiceScopeFactory`) so it
/// does not share the caller's context and its pending changes.
/// </remarks>
public sealed class LoggingSmsSender : ISmsSender
{
    private readonly ISmsSender _inner;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<LoggingSmsSender> _log;

    public LoggingSmsSender(ISmsSender inner, IServiceScopeFactory scopes, ILogger<LoggingSmsSender> log)
    {
        _inner = inner;
        _scopes = scopes;
        _log = log;
    }

    /// <summary>
    /// Configuration and identity pass straight through, so the decorator is invisible to callers
    /// that inspect the provider.
    /// </summary>
    public bool IsConfigured => _inner.IsConfigured;

    public string? ProviderName => _inner.ProviderName;

    public string? SenderId => _inner.SenderId;

    /// <remarks>
    /// No log row: this is a balance query, not a message.
    /// </remarks>
    public Task<decimal?> GetProviderBalanceAsync(CancellationToken ct = default) =>
        _inner.GetProviderBalanceAsync(ct);

    public async Task<SmsSendResult> SendAsync(SmsMessage message, CancellationToken ct = default)
    {
        SmsSendResult result;
        try
        {
            result = await _inner.SendAsync(message, ct);
        }
        catch (Exception ex)
        {
            // The row is written before rethrowing, so a send that threw is still logged, as a
            // failure with unknown outcome.
            await WriteAsync([message], [SmsSendResult.Fail(Unknown(ex))]);
            throw;
        }
        await WriteAsync([message], [result]);
        return result;
    }

    public async Task<IReadOnlyList<SmsSendResult>> SendBatchAsync(
        IReadOnlyList<SmsMessage> messages,
        CancellationToken ct = default)
    {
        IReadOnlyList<SmsSendResult> results;
        try
        {
            results = await _inner.SendBatchAsync(messages, ct);
        }
        catch (Exception ex)
        {
            // The whole request may or may not have reached the gateway.
            var failed = SmsSendResult.Fail(Unknown(ex));
            // Every message gets the same failed result, because the exception does not say which
            // ones the gateway accepted.
            await WriteAsync(messages, [.. messages.Select(_ => failed)]);
            throw;
        }
        await WriteAsync(messages, results);
        return results;
    }

    /// <summary>
    /// Only the exception type name goes into the row; the message text is left out.
    /// </summary>
    private static string Unknown(Exception e) => e is OperationCanceledException
        ? "Cancelled while sending; outcome unknown."
        : $"Send failed: {e.GetType().Name}; outcome unknown.";

    private async Task WriteAsync(IReadOnlyList<SmsMessage> messages, IReadOnlyList<SmsSendResult> results)
    {
        // An empty batch opens no scope and touches no database.
        if (messages.Count == 0)
        {
            return;
        }

        // The tag is read once, so every row of a batch gets the same attribution and Source.
        var tag = SmsLogScope.Value;
        try
        {
            await using var scope = _scopes.CreateAsyncScope();
            var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // One timestamp for the whole call, so every row of a batch shares the same
            // CreatedAtUtc.
            var now = DateTimeOffset.UtcNow;
            for (var i = 0; i < messages.Count; i++)
            {
                // A provider returning fewer results than messages still leaves a row
                // for each message, marked as failed.
                var r = i < results.Count
                    ? results[i]
                    : SmsSendResult.Fail("No answer from the gateway.");
                context.SmsLogs.Add(new SmsLog
                {
                    CreatedAtUtc = now,
                    Source = tag?.Source ?? SmsLogSource.Other,
                    OwnerUserId = tag?.OwnerUserId,
                    BusinessId = tag?.BusinessId,
                    ToPhone = Cut(messages[i].To, 20),
                    Body = Cut(BodyFor(tag?.Source ?? SmsLogSource.Other, messages[i].Body), 1000),
                    Segments = SmsSegments.Count(messages[i].Body),
                    Success = r.Success,
                    ProviderMessageId = Cut(r.MessageId, 100),
                    Error = Cut(r.Error, 500),
                    ErrorCode = Cut(r.ErrorCode, 40),
                    Provider = Cut(_inner.ProviderName, 40),
                });
            }
            // CancellationToken.None keeps the caller's cancellation from also dropping the log
            // row, so a send cancelled mid-flight is still recorded.
            await context.SaveChangesAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Never turns a successful SMS into a failed request, nor masks the real
            // send exception above.
            _log.LogWarning(ex, "Could not write {Count} SMS log row(s).", messages.Count);
        }
    }

    /// <summary>
    /// The row always survives (number, result, provider id), but the body is reduced:
    /// some sources keep only the length, others have runs of 4-8 digits masked so that
    /// codes do not outlive their use in our database.
    /// </summary>
    internal static string BodyFor(SmsLogSource source, string body) => source switch
    {
        SmsLogSource.Device =>
            $"[{body.Length} characters, text not kept]",
        SmsLogSource.Other or SmsLogSource.Otp =>
            Digits.Replace(body, "••••"),
        _ => body,
    };

    /// <summary>
    /// Trims to at most max chars without splitting a surrogate pair: with max 20 and a high
    /// surrogate at index 19, only 19 chars are kept, so the result can be one shorter than max.
    /// </summary>
    private static string? Cut(string? s, int max) =>
        s is null || s.Length <= max ? s : s[..(char.IsHighSurrogate(s[max - 1]) ? max - 1 : max)];

    /// <summary>
    /// A run of 4 to 8 digits becomes one mask, whatever its length. Since .NET's \d matches any
    /// Unicode decimal digit, non-ASCII digits are masked too.
    /// </summary>
    private static readonly Regex Digits = new(@"\d{4,8}", RegexOptions.Compiled);
}
