using System.Text.RegularExpressions;
using BusinessPlatform.Domain.Messaging;

namespace BusinessPlatform.Application.Messaging;

/// <summary>One recipient of a campaign, with the outcome on each channel.</summary>
public sealed record CampaignRecipientRowDto(
    Guid Id, string Name, string Email, string Phone, string Language,
    ChannelOutcome Push, ChannelOutcome InApp, ChannelOutcome EmailStatus, ChannelOutcome Sms,
    string Detail, DateTimeOffset? SentAtUtc, DateTimeOffset? ClickedAtUtc,
    ChannelOutcome WhatsApp = ChannelOutcome.Skipped);

/// <summary>One WhatsApp message link: open it, send, return and mark it sent.
/// There's no delivery receipt.</summary>
public sealed record CampaignWhatsAppRowDto(
    Guid Id, string Name, string Phone, string Language, string Message, string WaUrl,
    bool Sent, DateTimeOffset? SentAtUtc);

/// <summary>What the campaign console needs to know about one broadcast.</summary>
public sealed record CampaignSettingsDto(
    int FrequencyCapHours,
    int MaxRecipients,
    decimal SmsCostPerSegment,
    bool PushConfigured,
    bool EmailConfigured,
    bool SmsConfigured,
    string QuietHours);      // human summary, e.g. "22:00–08:00 Asia/Dhaka"

/// <summary>
/// Pure decisions behind "Send to users". Kept free of I/O so the policy — who may be messaged and
/// when — is unit-testable without a database or a push provider behind it.
/// </summary>
public static class CampaignRules
{
    public const string Marketing = "marketing";
    public const string Service = "service";

    /// <summary>Quiet hours are evaluated in Bangladesh time regardless of the server's clock.</summary>
    public static readonly TimeSpan Dhaka = TimeSpan.FromHours(6);
    public const int QuietFromHour = 22;
    public const int QuietToHour = 8;

    public static bool IsQuietHour(DateTimeOffset instant)
    {
        var hour = instant.ToOffset(Dhaka).Hour;
        // The window wraps past midnight, so either condition alone means quiet.
        return hour >= QuietFromHour || hour < QuietToHour;
    }

    /// <summary>
    /// The moment quiet hours end, for the deferral banner — so the console can say "held until 08:00"
    /// instead of leaving the operator to guess whether the send was lost.
    /// </summary>
    public static DateTimeOffset NextQuietEnd(DateTimeOffset instant)
    {
        // Outside quiet hours the instant is returned as given, in its own offset and not
        // converted to UTC.
        if (!IsQuietHour(instant)) return instant;
        var dhaka = instant.ToOffset(Dhaka);
        // Before midnight in Dhaka, quiet hours end on the next calendar day. After midnight they
        // end on the same day. For example, 23:30 is held until tomorrow's 08:00, and 03:00 is
        // held until today's 08:00.
        var day = dhaka.Hour >= QuietFromHour ? dhaka.Date.AddDays(1) : dhaka.Date;
        return new DateTimeOffset(day.AddHours(QuietToHour), Dhaka).ToUniversalTime();
    }

    /// <summary>
    /// Anything other than "service", including null, empty or an unknown category, is treated as
    /// marketing.
    /// </summary>
    public static bool IsMarketing(string? category) =>
        !string.Equals(category, Service, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only same-app paths may be pushed: no scheme, no protocol-relative link and no backslash.
    /// </summary>
    public static bool IsSafeLink(string? link) =>
        !string.IsNullOrWhiteSpace(link)
        && link.StartsWith('/')
        && !link.StartsWith("//", StringComparison.Ordinal)
        && !link.Contains('\\')
        && !link.Contains(':');

    /// <summary>
    /// The `[…]` convention marks what the admin must replace. Left in, it would go to real users.
    /// </summary>
    public static bool HasUnfilledPlaceholder(string? text) =>
        text is not null && Regex.IsMatch(text, @"\[[^\]]{2,}\]");
}

/// <summary>
/// Short URL-safe tokens for Guids: 22 characters instead of 32.
/// </summary>
public static class ShortId
{
    /// <summary>
    /// The 16 bytes make 24 base64 characters ending in "==". Trimming the padding leaves 22, and
    /// swapping '+' and '/' keeps the token URL-safe.
    /// </summary>
    public static string Encode(Guid id) =>
        Convert.ToBase64String(id.ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Accepts the 22-char token and the 32-char hex Guid.ToString("N") this replaces.</summary>
    public static bool TryDecode(string? s, out Guid id)
    {
        id = Guid.Empty;
        if (string.IsNullOrEmpty(s)) return false;
        // The 32-character hex form is still accepted, so older links keep working.
        if (s.Length == 32) return Guid.TryParseExact(s, "N", out id);
        if (s.Length != 22) return false;
        try
        {
            // The 22 characters carry 16 bytes, and base64 pads that to 24, so "==" restores the
            // padding. The length check below still rejects anything that decodes to a size other
            // than 16 bytes.
            var bytes = Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/') + "==");
            if (bytes.Length != 16) return false;
            // This pairs with ToByteArray in Encode, so the byte order round-trips.
            id = new Guid(bytes);
            return true;
        }
        catch (FormatException)
        { return false; }
    }
}
