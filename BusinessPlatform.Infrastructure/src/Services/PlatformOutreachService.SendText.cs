/*
 * Sends one outreach text to a single recipient and records it. SendTextAsync normalizes the phone
 * number, renders the template through TextFor, and builds a message row. It then either builds a
 * WhatsApp link or calls the SMS gateway. The row is saved whatever the outcome, and its status
 * becomes a send result with counts. Small helpers reduce a language to "en" or "bn", cut strings
 * to length and check email shape.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformOutreachService : IPlatformOutreachService
{
    /// <summary>
    /// Null or anything not starting with "en" (any case) becomes "bn"; for example, "EN-gb" gives
    /// "en".
    /// </summary>
    internal static string LanguageOf(string language) =>
        language is not null && language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "bn";

    /// <summary>
    /// FirstName gets true only when language is exactly "bn", so callers should pass a value
    /// already reduced by LanguageOf.
    /// </summary>
    internal string? TextFor(string? templateKey, string language, string? name, string businessName, string? note, OutreachChannel channel) =>
        OutreachTexts.Render(templateKey, language, FirstName(name, language == "bn"), businessName, note, _email.AppBaseUrl, _email.ProductName, channel == OutreachChannel.WhatsApp, _email.WhatsAppDigits);

    private async Task<Result<OutreachSendResultDto>> SendTextAsync(
        OutreachTemplateDto template, OutreachRecipientDto to, OutreachChannel channel,
        string language, string? note, Guid actorUserId, CancellationToken ct)
    {
        var number = Msisdn.Normalize(to.Phone, "880");
        if (number is null)
            return Error.Validation("This account has no mobile number to write to.");

        var body = TextFor(template.Key, language, to.Name, to.BusinessName, note, channel);
        if (body is null)
            return Error.Validation("This template has no text version — write your own message instead.");

        // Only the stored copy is cut to 256 characters; the full body is still sent. Trim returns
        // null for a blank body, hence the empty-string fallback.
        var row = NewMessage(to, template.Key, null, Trim(body, 256) ?? string.Empty, note, actorUserId, language);
        row.Channel = channel;
        row.ToPhone = number;
        row.Attempts = 1;

        string? waUrl = null;
        if (channel == OutreachChannel.WhatsApp)
        {
            // A cold WhatsApp send goes out as a link the person presses themselves.
            waUrl = "https://wa.me/" + number + "?text=" + Uri.EscapeDataString(body);
            // No gateway call happens here, so the row counts as sent once the link exists.
            row.Status = OutreachStatus.Sent;
            row.SentAtUtc = DateTimeOffset.UtcNow;
        }
        else
        {
            // Guid.Empty is passed to the log scope as null, meaning no recipient.
            Guid? recipient = row.RecipientUserId == Guid.Empty ? null : row.RecipientUserId;
            using (SmsLogScope.Begin(SmsLogSource.Platform, recipient, row.BusinessId, false))
            {
                var sent = await _sms.SendAsync(new SmsMessage(number, body), ct);
                row.Status = sent.Success ? OutreachStatus.Sent : OutreachStatus.Failed;
                row.SentAtUtc = sent.Success ? DateTimeOffset.UtcNow : null;
                row.Error = sent.Success ? null : Trim(sent.Error ?? "The SMS gateway refused the message.", 500);
            }
        }
        // The row is saved on failure too. A failed SMS still returns Success, with the failure
        // shown by a count of 1 and the error text.
        _db.OutreachMessages.Add(row);
        await _db.SaveChangesAsync(ct);
        return row.Status == OutreachStatus.Sent
            ? Result.Success(new OutreachSendResultDto(1, 0, 0, 0, null, null, waUrl))
            : Result.Success(new OutreachSendResultDto(0, 0, 0, 1, null, row.Error, null));
    }

    private static string? Trim(string? value, int max)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        // For example, "  abcdef " with max 3 gives "abc".
        return text.Length <= max ? text : text[..max];
    }

    private static bool LooksLikeEmail(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var at = value.IndexOf('@');
        return at > 0 && at < value.Length - 1 && value.IndexOf('.', at) > at + 1;
    }

    private static readonly TimeSpan SignalsTtl = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan LifecycleQuietPeriod = TimeSpan.FromHours(48);
}
