/*
 * Sends each kind of account email in the recipient's stored language. Each public method supplies
 * a lambda that builds template tokens and hands it to SendAsync. SendAsync first reads the
 * account's preferred locale, then calls the lambda with a Bangla flag, renders the template in
 * that language, sends the mail and records the outcome. The locale lookup and the recording each
 * open their own DI scope and AppDbContext, and they swallow every failure except cancellation. A
 * failed lookup falls back to Bangla, and a failed record leaves the send result unchanged.
 */
using System.Globalization;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class AccountMailer : IAccountMailer
{
    /// <summary>
    /// Twelve entries indexed by Month - 1, so Month 1 maps to index 0. Used only for the Bangla
    /// period_end date.
    /// </summary>
    private static readonly string[] BanglaMonths =
    {
        "জানুয়ারি", "ফেব্রুয়ারি", "মার্চ", "এপ্রিল", "মে", "জুন",
        "জুলাই", "আগস্ট", "সেপ্টেম্বর", "অক্টোবর", "নভেম্বর", "ডিসেম্বর",
    };

    private readonly IEmailSender _sender;
    private readonly IEmailTemplateRenderer _renderer;
    /// <summary>
    /// Held instead of a database context, so each lookup and each record gets a fresh AppDbContext
    /// whose scope is disposed when that step ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;

    public AccountMailer(IEmailSender sender, IEmailTemplateRenderer renderer, IServiceScopeFactory scopes)
    {
        _sender = sender;
        _renderer = renderer;
        _scopes = scopes;
    }

    /// <summary>
    /// Tokens come as a lambda because the language is known only inside SendAsync. The lambda gets
    /// true for Bangla so numbers and fixed texts can be localized.
    /// </summary>
    public Task<bool> SendEmailVerificationAsync(string toEmail, string name, string verifyUrl, int expiryHours, CancellationToken ct)
        => SendAsync(EmailTemplate.EmailVerification, toEmail, name, bn => new()
        {
            ["name"] = name,
            ["verify_url"] = verifyUrl,
            ["expiry_hours"] = Num(expiryHours, bn),
        }, ct);

    public Task<bool> SendWelcomeAsync(string toEmail, string name, int trialDays, CancellationToken ct)
        => SendAsync(EmailTemplate.Welcome, toEmail, name, bn => new()
        {
            ["name"] = name,
            ["trial_days"] = Num(trialDays, bn),
        }, ct);

    public Task<bool> SendPasswordResetAsync(string toEmail, string name, string resetUrl, int expiryMinutes, CancellationToken ct)
        => SendAsync(EmailTemplate.PasswordReset, toEmail, name, bn => new()
        {
            ["name"] = name,
            ["reset_url"] = resetUrl,
            ["expiry_minutes"] = Num(expiryMinutes, bn),
        }, ct);

    /// <summary>
    /// purpose_text is one of four fixed phrases, chosen by forPasswordReset and then by language.
    /// </summary>
    public Task<bool> SendOneTimeCodeAsync(string toEmail, string name, string code, bool forPasswordReset, int expiryMinutes, CancellationToken ct)
        => SendAsync(EmailTemplate.OneTimeCode, toEmail, name, bn => new()
        {
            ["name"] = name,
            ["code"] = code,
            ["purpose_text"] = forPasswordReset
                ? (bn ? "পাসওয়ার্ড নতুন করে দিতে" : "reset your password")
                : (bn ? "অ্যাকাউন্ট নিশ্চিত করতে" : "confirm your account"),
            ["expiry_minutes"] = Num(expiryMinutes, bn),
        }, ct);

    /// <summary>
    /// amount is rounded to whole units with group separators in the invariant culture, e.g.
    /// 12500.75 becomes "12,501". Num then passes that string through BanglaDigits.Of only for
    /// Bangla readers.
    /// </summary>
    public Task<bool> SendPaymentSubmittedAsync(string toEmail, string name, string planName, string cycle,
        string currency, decimal amount, string trxId, CancellationToken ct)
        => SendAsync(EmailTemplate.PaymentSubmitted, toEmail, name, bn => new()
        {
            ["name"] = name,
            ["plan_name"] = planName,
            ["cycle"] = cycle,
            ["currency"] = currency,
            ["amount"] = Num(amount.ToString("N0", CultureInfo.InvariantCulture), bn),
            ["trx_id"] = trxId,
        }, ct);

    /// <summary>
    /// The Bangla date uses Day without padding, so day 5 gives one digit, while the English "dd"
    /// format gives "05".
    /// </summary>
    public Task<bool> SendPaymentVerifiedAsync(string toEmail, string name, string planName,
        DateTimeOffset periodEnd, CancellationToken ct)
        => SendAsync(EmailTemplate.PaymentVerified, toEmail, name, bn => new()
        {
            ["name"] = name,
            ["plan_name"] = planName,
            ["period_end"] = bn
                ? $"{Num(periodEnd.Day, true)} {BanglaMonths[periodEnd.Month - 1]} {Num(periodEnd.Year, true)}"
                : periodEnd.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
        }, ct);

    public Task<bool> SendDesktopLicenseAsync(string toEmail, string name, string planName,
        string licenseKey, DesktopLicenseMailProduct product, CancellationToken ct)
        => SendAsync(EmailTemplate.DesktopLicense, toEmail, name, bn => new()
        {
            ["name"] = name,
            ["plan_name"] = planName,
            ["license_key"] = licenseKey,
            ["product_name"] = product.ProductName,
            ["seats"] = product.Seats(bn),
            ["call_to_action"] = product.CallToAction(bn),
        }, ct);

    /// <summary>
    /// The language flag is ignored here, so plan name and reason go into the template exactly as
    /// given.
    /// </summary>
    public Task<bool> SendPaymentRejectedAsync(string toEmail, string name, string planName, string reason, CancellationToken ct)
        => SendAsync(EmailTemplate.PaymentRejected, toEmail, name, _ => new()
        {
            ["name"] = name,
            ["plan_name"] = planName,
            ["reason"] = reason,
        }, ct);

    public Task<bool> SendTrialEndingAsync(string toEmail, string name, int daysLeft, CancellationToken ct)
        => SendAsync(EmailTemplate.TrialEnding, toEmail, name, bn => new()
        {
            ["name"] = name,
            ["days_left"] = Num(daysLeft, bn),
        }, ct);

    /// <summary>
    /// Converts with the invariant culture, so Bangla digits replace plain ASCII output no matter
    /// the server culture. A null value becomes an empty string.
    /// </summary>
    private static string Num(object value, bool bn)
    {
        var s = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        return bn ? BanglaDigits.Of(s) : s;
    }

    private async Task<bool> SendAsync(EmailTemplate template, string toEmail, string name,
        Func<bool /*bn*/, Dictionary<string, string>> tokens, CancellationToken ct)
    {
        // The tokens get the Bangla flag only when the language is exactly "bn". The same language
        // string picks the template rendering.
        var language = await LanguageOfAsync(toEmail, ct);
        var rendered = _renderer.Render(template, tokens(language == "bn"), language);

        // The tag stays open until the method returns, so it covers both the send and the delivery
        // record.
        using var emailTag = EmailLogScope.Begin(EmailLogSource.Account, template.ToString());
        var ok = await _sender.SendAsync(new EmailMessage
        {
            To = new EmailAddress(toEmail, string.IsNullOrWhiteSpace(name) ? null : name),
            Subject = rendered.Subject,
            HtmlBody = rendered.HtmlBody,
        }, ct);
        // Recorded whatever the send returned. Only cancellation can escape RecordAsync, so ok is
        // returned unchanged.
        await RecordAsync(template, ok, ct);
        return ok;
    }

    /// <summary>
    /// The language preference the account holds: English when it starts with "en",
    /// Bangla otherwise.
    /// </summary>
    private async Task<string> LanguageOfAsync(string email, CancellationToken ct)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var locale = await db.AccountProfiles.AsNoTracking()
                .Where(p => p.Email == email).Select(p => p.PreferredLocale)
                .FirstOrDefaultAsync(ct);
            // For example, "en-US" or "EN" gives "en". A null locale, meaning no matching profile
            // or no preference, gives "bn", and so does "fr".
            return locale is not null && locale.StartsWith("en", StringComparison.OrdinalIgnoreCase)
                ? "en" : "bn";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return "bn"; // a lookup failure never stops the mail
        }
    }

    /// <summary>
    /// Account mail has no business behind it, so the delivery is recorded without one.
    /// A failure to record never affects the result of the send.
    /// </summary>
    private async Task RecordAsync(EmailTemplate template, bool ok, CancellationToken ct)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Kind stores the template's enum name, the same text used for the log tag.
            db.EmailDeliveries.Add(new EmailDelivery { Kind = template.ToString(), Ok = ok });
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }
}
