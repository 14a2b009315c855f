/*
 * Issues and confirms email verification links and records verification on account profiles.
 * IssueAndSendAsync retires the user's unconsumed tokens, stores only a SHA-256 hash of a fresh
 * random token and mails the raw value inside a link. ConfirmAsync hashes the incoming token,
 * finds and consumes it, then hands off to MarkVerifiedAsync. MarkVerifiedAsync stamps the email
 * or phone verification time and sends a welcome email the first time the profile becomes
 * verified. All steps share one AppDbContext and save between them.
 */
using System.Security.Cryptography;
using System.Text;
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class EmailVerificationService : IEmailVerificationService
{
    /// <summary>
    /// 32 random bytes encode to 43 URL-safe characters once the single padding character is
    /// trimmed.
    /// </summary>
    private const int TokenBytes = 32;
    private const int ExpiryHours = 24;

    private readonly AppDbContext _db;
    private readonly IAccountMailer _mailer;
    private readonly EmailOptions _emailOptions;
    private readonly ILogger<EmailVerificationService> _log;

    public EmailVerificationService(AppDbContext db, IAccountMailer mailer, IOptions<EmailOptions> emailOptions, ILogger<EmailVerificationService> log)
    {
        _db = db;
        _mailer = mailer;
        _emailOptions = emailOptions.Value;
        _log = log;
    }

    public async Task<Result> IssueAndSendAsync(Guid userId, string email, string name, CancellationToken ct)
    {
        // Checked before any token is retired, so a blank address leaves existing links valid.
        if (string.IsNullOrWhiteSpace(email))
            return Result.Failure(Error.Validation("Email is required."));

        // New link invalidates any outstanding ones for this user.
        var outstanding = await _db.EmailVerificationTokens
            .Where(t => t.UserId == userId && t.ConsumedAtUtc == null)
            .ToListAsync(ct);
        // One timestamp both consumes the old tokens and anchors the new token's expiry.
        var now = DateTimeOffset.UtcNow;
        foreach (var t in outstanding) t.ConsumedAtUtc = now;

        var raw = GenerateToken();
        _db.EmailVerificationTokens.Add(new EmailVerificationToken
        {
            UserId = userId,
            Email = email.Trim(),
            TokenHash = Hash(raw),
            ExpiresAtUtc = now.AddHours(ExpiryHours),
        });
        // The token is committed before the send, and a failed send only logs a warning. The
        // caller still gets success, and the stored link stays usable.
        await _db.SaveChangesAsync(ct);

        var verifyUrl = _emailOptions.AppBaseUrl.TrimEnd('/') + "/verify-email?token=" + Uri.EscapeDataString(raw);
        // A blank name falls back to the address as the greeting name.
        if (!await _mailer.SendEmailVerificationAsync(email, string.IsNullOrWhiteSpace(name) ? email : name, verifyUrl, ExpiryHours, ct))
            _log.LogWarning("Verification email NOT delivered to {Email}. Manual verification link: {Url}", email, verifyUrl);

        return Result.Success();
    }

    public async Task<Result<EmailVerificationResult>> ConfirmAsync(string rawToken, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(rawToken))
            return Error.Validation("Verification token is missing.");

        // Trimming only strips whitespace added by copying, since issued tokens contain none, so
        // the hash still matches the stored one.
        var hash = Hash(rawToken.Trim());
        var now = DateTimeOffset.UtcNow;

        var token = await _db.EmailVerificationTokens.FirstOrDefaultAsync(t => t.TokenHash == hash, ct);
        // The exact ExpiresAtUtc instant already counts as expired.
        if (token is null || token.IsConsumed || token.ExpiresAtUtc <= now)
        {
            // Already-consumed + already-verified is harmless; treat as success so link double-clicks don't error.
            if (token is not null && token.ConsumedAtUtc is not null
                && (await _db.AccountProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.UserId == token.UserId, ct))?.EmailVerifiedAtUtc is not null)
                return Result.Success(new EmailVerificationResult(token.UserId, token.Email));

            // Reached by unknown or expired tokens, and by consumed ones whose profile has no
            // email verification yet. A token retired by a newer link also has ConsumedAtUtc set.
            return Error.Validation("This verification link is invalid or has expired. Request a new one.");
        }

        // Consumed before the profile check so that one SaveChanges commits both the consumption
        // and any new profile row.
        token.ConsumedAtUtc = now;

        // Ensure a profile row exists so the verified flag has somewhere to live.
        if (!await _db.AccountProfiles.AnyAsync(p => p.UserId == token.UserId, ct))
            _db.AccountProfiles.Add(new AccountProfile { UserId = token.UserId, Email = token.Email });

        await _db.SaveChangesAsync(ct);
        // Runs after the save, so the token stays consumed even if this call returns NotFound.
        return await MarkVerifiedAsync(token.UserId, OtpChannel.Email, ct);
    }

    public async Task<Result<EmailVerificationResult>> MarkVerifiedAsync(Guid userId, OtpChannel channel, CancellationToken ct)
    {
        var profile = await _db.AccountProfiles.FirstOrDefaultAsync(p => p.UserId == userId, ct);
        if (profile is null) return Error.NotFound("No account profile found.");

        var now = DateTimeOffset.UtcNow;
        // Read before the stamp below, so the welcome check compares against the earlier state.
        var wasVerified = profile.IsVerified;
        // ??= keeps the first verification time, so repeat calls change nothing. Any channel other
        // than Email is stamped as phone.
        if (channel == OtpChannel.Email) profile.EmailVerifiedAtUtc ??= now;
        else profile.PhoneVerifiedAtUtc ??= now;

        await _db.SaveChangesAsync(ct);

        // First time the account becomes verified → send the welcome email (subscribe/trial info). Send at most once.
        if (!wasVerified)
        {
            // Rounded days between trial start and end of the first matching row, e.g. a 13.6-day
            // span gives 14. With no match the result is null.
            var trialDays = await _db.Subscriptions.AsNoTracking()
                .Where(s => s.OwnerUserId == userId && s.TrialStartUtc != null && s.TrialEndUtc != null)
                .Select(s => (int?)Math.Round((s.TrialEndUtc!.Value - s.TrialStartUtc!.Value).TotalDays))
                .FirstOrDefaultAsync(ct);
            // A null, zero or negative trial length falls back to 7 days.
            await _mailer.SendWelcomeAsync(profile.Email, profile.FullName ?? profile.Email, trialDays is > 0 ? (int)trialDays : 7, ct);
        }

        return Result.Success(new EmailVerificationResult(userId, profile.Email));
    }

    /// <summary>
    /// Base64 made URL-safe by swapping + and / for - and _ and dropping the padding.
    /// </summary>
    private static string GenerateToken()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(TokenBytes)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Issue and confirm must both hash through this uppercase hex digest for lookups to match.
    /// </summary>
    private static string Hash(string raw) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
}
