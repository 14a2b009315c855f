/*
 * Issues and checks one-time codes that are sent by SMS or email for a given purpose. RequestAsync
 * normalizes the destination and enforces an hourly cap and a resend cooldown, both read from the
 * OtpChallenges rows. It then finds the account, retires any codes still open, stores a new
 * challenge holding only a hash of the code, and delivers the code. VerifyAsync takes the newest
 * challenge for the destination and purpose, compares hashes, counts wrong guesses and marks the
 * challenge consumed. It then hands off to email verification or to issuing a reset token.
 * Destinations with no matching account get the same response shape as registered ones.
 */
using System.Security.Cryptography;
using System.Text;
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using static BusinessPlatform.Application.Common.Result;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class AccountOtpService : IAccountOtpService
{
    /// <summary>
    /// Sets each challenge's ExpiresAtUtc and the 600 seconds reported back to the caller.
    /// </summary>
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Minimum gap between two stored codes for one destination and purpose; a fresh send also
    /// reports this as its 60-second wait.
    /// </summary>
    private static readonly TimeSpan ResendCooldown = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RateWindow = TimeSpan.FromHours(1);
    private const int CodeDigits = 6;
    /// <summary>
    /// Counts challenge rows created within RateWindow, whether consumed or not, so the sixth
    /// request in an hour is refused.
    /// </summary>
    private const int MaxPerHour = 5;

    /// <summary>
    /// Wrong guesses allowed on one challenge before it is marked consumed.
    /// </summary>
    private const int MaxAttempts = 5;

    private readonly AppDbContext _db;
    private readonly ISmsSender _sms;
    private readonly IAccountMailer _mailer;
    private readonly IEmailVerificationService _verification;
    private readonly IPasswordResetTokenIssuer _resetTokens;
    private readonly ILogger<AccountOtpService> _log;

    public AccountOtpService(AppDbContext db, ISmsSender sms, IAccountMailer mailer,
                             IEmailVerificationService verification, IPasswordResetTokenIssuer resetTokens,
                             ILogger<AccountOtpService> log)
    {
        _db = db;
        _sms = sms;
        _mailer = mailer;
        _verification = verification;
        _resetTokens = resetTokens;
        _log = log;
    }

    public async Task<Result<OtpRequestResultDto>> RequestAsync(OtpRequestInput input, CancellationToken ct)
    {
        // Null means blank or invalid input; the normalized form is what every lookup and the hash
        // use.
        var destination = Normalize(input.Channel, input.Destination);
        if (destination is null)
            return Error.Validation(input.Channel == OtpChannel.Sms
                ? "Enter a valid mobile number, e.g. 01712345678."
                : "Enter a valid email address.");

        if (input.Channel == OtpChannel.Sms && !_sms.IsConfigured)
            return Error.Validation("Codes by SMS are unavailable right now. Please try again in a few minutes, or use email if your account has one.");

        var now = DateTimeOffset.UtcNow;
        var windowStart = now - RateWindow;
        // Only creation times are needed, and they serve both the hourly cap and the cooldown
        // below.
        var recent = await _db.OtpChallenges.AsNoTracking()
            .Where(c => c.Destination == destination && c.Purpose == input.Purpose && c.CreatedAtUtc >= windowStart)
            .Select(c => c.CreatedAtUtc)
            .ToListAsync(ct);

        if (recent.Count >= MaxPerHour)
            return Error.Validation("Too many codes requested. Please try again in an hour.");

        // A code sent a moment ago still stands; only report how long until another may be requested.
        if (recent.Count > 0 && recent.Max() > now - ResendCooldown)
        {
            // Example: the last code went out 20.4 s ago, so wait is 39.6 s, rounded up to 40;
            // Math.Max keeps the reported wait at least 1.
            var wait = (recent.Max() + ResendCooldown) - now;
            var tooSoon = (int)Math.Ceiling(wait.TotalSeconds);
            return Success(new OtpRequestResultDto(Mask(input.Channel, destination),
                (int)CodeLifetime.TotalSeconds, Math.Max(1, tooSoon)));
        }

        // A supplied UserId takes priority, so the account is then found without regard to whether
        // it owns this destination.
        var account = input.UserId is { } userId
            ? await FindByUserAsync(userId, ct)
            : await FindByDestinationAsync(input.Channel, destination, ct);

        // Pretend success when nothing matched, so the request cannot be used to discover which
        // mobile numbers and e-mail addresses are registered.
        var response = new OtpRequestResultDto(Mask(input.Channel, destination),
            (int)CodeLifetime.TotalSeconds, (int)ResendCooldown.TotalSeconds);
        // No row is stored here, so requests for unknown destinations never count toward the
        // hourly cap or the cooldown.
        if (account is null)
        {
            _log.LogInformation("OTP requested for an unknown {Channel} destination ({Purpose}).",
                input.Channel, input.Purpose);
            return Success(response);
        }

        var code = GenerateCode();
        // Runs as a direct database update, not through the change tracker, so the new challenge
        // becomes the only open one for this destination and purpose.
        await RetireOutstandingAsync(destination, input.Purpose, now, ct);

        // Only the hash is persisted; the plain code lives in memory and in the outgoing message.
        var challenge = new OtpChallenge
        {
            Purpose = input.Purpose,
            Channel = input.Channel,
            Destination = destination,
            CodeHash = Hash(code, destination, input.Purpose),
            UserId = account.UserId,
            ExpiresAtUtc = now.Add(CodeLifetime),
        };
        _db.OtpChallenges.Add(challenge);
        // Saved before delivery so that a code the user receives already exists when they try to
        // verify it.
        await _db.SaveChangesAsync(ct);

        var delivered = await DeliverAsync(input, destination, code, account, ct);
        // Removing the row also stops a failed send from counting toward the cap or cooldown;
        // codes retired above stay retired.
        if (delivered.IsFailure)
        {
            // The code never reached them, so do not hold them to it.
            _db.OtpChallenges.Remove(challenge);
            await _db.SaveChangesAsync(ct);
            return Failure<OtpRequestResultDto>(delivered.Error);
        }
        return Success(response);
    }

    private async Task<Result> DeliverAsync(OtpRequestInput input, string destination, string code,
        AccountProfileDto account, CancellationToken ct)
    {
        // Ten, taken from CodeLifetime, for the message text.
        var minutes = (int)CodeLifetime.TotalMinutes;
        if (input.Channel == OtpChannel.Sms)
        {
            var body = $"{code} is your verification code. It expires in {minutes} minutes. Do not share it with anyone.";
            // Guid.Empty is passed to the log scope as no user.
            using (SmsLogScope.Begin(SmsLogSource.Otp, account.UserId == Guid.Empty ? null : account.UserId))
            {
                var result = await _sms.SendAsync(new SmsMessage(destination, body), ct);
                if (!result.Success)
                {
                    // The number is masked before it reaches the log.
                    _log.LogError("Could not send an OTP to {To}: {Error}", Msisdn.Mask(destination), result.Error);
                    return Failure(Error.Validation("We couldn't send a text right now. Please try email instead."));
                }
            }
        }
        else
        {
            // Falls back to the email address when no full name is stored.
            var name = string.IsNullOrWhiteSpace(account.FullName) ? account.Email : account.FullName;
            // The mail goes to the profile's stored Email, not to the destination string, and the
            // boolean selects password-reset wording.
            var sent = await _mailer.SendOneTimeCodeAsync(account.Email, name, code,
                input.Purpose == OtpPurpose.PasswordReset, minutes, ct);
            if (!sent)
            {
                _log.LogError("Could not send an OTP e-mail to {Email}.", account.Email);
                return Failure(Error.Validation("We couldn't send that email right now. Please try again shortly."));
            }
        }
        return Success();
    }

    public async Task<Result<OtpVerifyResultDto>> VerifyAsync(OtpVerifyInput input, CancellationToken ct)
    {
        var destination = Normalize(input.Channel, input.Destination);
        // A null code becomes empty and is rejected with the same prompt as a bad destination.
        var code = (input.Code ?? string.Empty).Trim();
        if (destination is null || code.Length == 0)
            return Error.Validation("Enter the code we sent you.");

        var now = DateTimeOffset.UtcNow;
        // Only the newest challenge by Id is considered, so an older one is never checked against
        // the code.
        var challenge = await _db.OtpChallenges
            .Where(c => c.Destination == destination && c.Purpose == input.Purpose)
            .OrderByDescending(c => c.Id)
            .FirstOrDefaultAsync(ct);

        if (challenge is null || challenge.ConsumedAtUtc is not null || challenge.ExpiresAtUtc <= now)
            return Error.Validation("That code is invalid or has expired. Ask for a new one.");

        // Gives the same message as an expired code, so a caller cannot tell that the code belongs
        // to another user.
        if (input.UserId is { } userId && challenge.UserId != userId)
            return Error.Validation("That code is invalid or has expired. Ask for a new one.");

        var expected = Hash(code, destination, input.Purpose);
        // Both sides are hex digests of equal length, and FixedTimeEquals takes the same time
        // wherever they differ.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(challenge.CodeHash)))
        {
            // Example: the fifth wrong guess raises Attempts to 5, which consumes the challenge
            // and returns the too-many message.
            challenge.Attempts++;
            if (challenge.Attempts >= MaxAttempts)
                challenge.ConsumedAtUtc = now;               // Spent: no more guessing this code.
            await _db.SaveChangesAsync(ct);
            return Error.Validation(challenge.Attempts >= MaxAttempts
                ? "Too many wrong attempts. Ask for a new code."
                : "That code is not right. Please check and try again.");
        }

        // Marked consumed before the follow-up step, so the code cannot be reused even if that
        // step fails.
        challenge.ConsumedAtUtc = now;
        await _db.SaveChangesAsync(ct);

        // Purposes other than the two handled here just report success with no token.
        return input.Purpose switch
        {
            OtpPurpose.AccountVerification => await CompleteVerificationAsync(challenge, ct),
            OtpPurpose.PasswordReset => await CompleteResetAsync(challenge, ct),
            _ => Success(new OtpVerifyResultDto(true, null, null)),
        };
    }

    private async Task<Result<OtpVerifyResultDto>> CompleteVerificationAsync(OtpChallenge challenge, CancellationToken ct)
    {
        // Challenges with no user still count as verified, but nothing is marked on any account.
        if (challenge.UserId is not { } userId)
            return Success(new OtpVerifyResultDto(true, null, null));

        var result = await _verification.MarkVerifiedAsync(userId, challenge.Channel, ct);
        // A failed MarkVerifiedAsync still reports verified, only without the email.
        return result.IsSuccess ? Success(new OtpVerifyResultDto(true, null, result.Value!.Email)) : Success(new OtpVerifyResultDto(true, null, null));
    }

    private async Task<Result<OtpVerifyResultDto>> CompleteResetAsync(OtpChallenge challenge, CancellationToken ct)
    {
        // The reset token is keyed by the profile's email, so a profile without one cannot
        // complete a reset.
        var email = await _db.AccountProfiles.AsNoTracking()
            .Where(p => p.UserId == challenge.UserId)
            .Select(p => p.Email)
            .FirstOrDefaultAsync(ct);

        if (string.IsNullOrWhiteSpace(email))
            return Error.Validation("We could not complete this reset. Please start again.");

        var token = await _resetTokens.IssueAsync(email, ct);
        if (string.IsNullOrWhiteSpace(token))
        {
            _log.LogError("OTP verified for {Email} but no reset token could be issued.", email);
            return Error.Validation("We could not complete this reset. Please start again.");
        }
        return Success(new OtpVerifyResultDto(true, token, email));
    }

    private Task<AccountProfileDto?> FindByUserAsync(Guid userId, CancellationToken ct)
        => Project(_db.AccountProfiles.AsNoTracking().Where(p => p.UserId == userId))
            .FirstOrDefaultAsync(ct);

    private Task<AccountProfileDto?> FindByDestinationAsync(OtpChannel channel, string destination, CancellationToken ct)
    {
        IQueryable<Domain.Accounts.AccountProfile> query;
        if (channel == OtpChannel.Sms)
        {
            // Match the number as the customer would have entered it as well as in canonical form,
            // so a profile that stored it with a different prefix is still found.
            var local = "0" + destination[3..];
            // For a canonical value such as 8801712345678, dropping the first three characters and
            // adding 0 gives 01712345678, and both forms are matched.
            query = _db.AccountProfiles.AsNoTracking().Where(p => p.Phone == local || p.Phone == destination);
        }
        else
        {
            // The destination is already lowercase, so lowering the stored email makes the match
            // case-insensitive.
            query = _db.AccountProfiles.AsNoTracking().Where(p => p.Email.ToLower() == destination);
        }
        // When several profiles match, the oldest by CreatedAtUtc wins.
        return Project(query.OrderBy(p => p.CreatedAtUtc)).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Projects inside the query, so only these columns are read; the last argument is true when
    /// either email or phone is verified.
    /// </summary>
    private static IQueryable<AccountProfileDto> Project(IQueryable<Domain.Accounts.AccountProfile> query)
        => query.Select(p => new AccountProfileDto(p.UserId, p.Email, p.FullName, p.Phone,
            p.EmailVerifiedAtUtc != null, p.EmailVerifiedAtUtc, p.PreferredLocale,
            p.MarketingOptIn, p.PhoneVerifiedAtUtc != null,
            p.PhoneVerifiedAtUtc,
            p.EmailVerifiedAtUtc != null || p.PhoneVerifiedAtUtc != null));

    /// <summary>Expires any still-open code for the same destination and purpose.</summary>
    private Task RetireOutstandingAsync(string destination, OtpPurpose purpose, DateTimeOffset now, CancellationToken ct)
        => _db.OtpChallenges
            .Where(c => c.Destination == destination && c.Purpose == purpose && c.ConsumedAtUtc == null)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.ConsumedAtUtc, now), ct);

    private static string? Normalize(OtpChannel channel, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        if (channel == OtpChannel.Sms)
        {
            var msisdn = Msisdn.Normalize(raw, "880");
            // Accepts only numbers that Msisdn treats as valid mobiles after normalizing with the
            // 880 prefix.
            return Msisdn.IsValidBdMobile(msisdn) ? msisdn : null;
        }

        var email = raw.Trim().ToLowerInvariant();
        var at = email.IndexOf('@');
        // Requires an '@' that is neither first nor last, no spaces, and at most 256 characters,
        // so "a@" and "@b" are rejected.
        return at > 0 && at < email.Length - 1 && !email.Contains(' ') && email.Length <= 256
            ? email
            : null;
    }

    private static string GenerateCode()
        => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString($"D{CodeDigits}");

    private static string Hash(string code, string destination, OtpPurpose purpose)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{purpose}|{destination}|{code}")));

    private static string Mask(OtpChannel channel, string destination)
    {
        if (channel == OtpChannel.Sms)
            return Msisdn.Mask(destination);

        var at = destination.IndexOf('@');
        // Without a usable '@' the value is returned unmasked.
        if (at <= 0)
            return destination;
        var local = destination[..at];
        var visible = local.Length <= 2 ? local[..1] : $"{local[..1]}{new string('*', local.Length - 2)}{local[^1]}";
        return $"{visible}{destination[at..]}";
    }
}
