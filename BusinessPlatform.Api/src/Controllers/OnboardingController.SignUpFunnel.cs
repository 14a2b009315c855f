using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/onboarding")]
public sealed class OnboardingController : ControllerBase
{
    private readonly Domain.Common.ICurrentUser _user;
    private readonly AegisDbContext _aegis;
    private readonly AppDbContext _db;
    private readonly IAccountProfileService _profiles;
    private readonly ISubscriptionService _subscriptions;
    private readonly IEmailVerificationService _verification;
    private readonly IEntitlementService _entitlements;
    private readonly IPermissionEvaluator _permissions;
    private readonly IAffiliateService _affiliates;
    private readonly IConversionTracker _conversions;
    private readonly Application.Messaging.IAccountOtpService _otp;
    private readonly IEditionInfo _edition;
    private readonly Application.Marketing.ISignupLeadService _leads;
    private readonly Microsoft.Extensions.Logging.ILogger<OnboardingController> _log;

    public OnboardingController(
        Domain.Common.ICurrentUser user,
        AegisDbContext aegis,
        IAccountProfileService profiles,
        ISubscriptionService subscriptions,
        IEmailVerificationService verification,
        IEntitlementService entitlements,
        IPermissionEvaluator permissions,
        IAffiliateService affiliates,
        IConversionTracker conversions,
        Application.Messaging.IAccountOtpService otp,
        IEditionInfo edition,
        AppDbContext db,
        Application.Marketing.ISignupLeadService leads,
        Microsoft.Extensions.Logging.ILogger<OnboardingController> log)
    {
        _user = user;
        _aegis = aegis;
        _profiles = profiles;
        _subscriptions = subscriptions;
        _verification = verification;
        _entitlements = entitlements;
        _permissions = permissions;
        _affiliates = affiliates;
        _conversions = conversions;
        _otp = otp;
        _edition = edition;
        _db = db;
        _leads = leads;
        _log = log;
    }

    // Called the first time a user is signed in and lands in the app. Captures
    // their name/e-mail, makes sure they own a business (Owner role), and
    // guarantees an active trial so the rest of the product is usable.
    [HttpPost("init")]
    // Any signed-in member, gated on the verb alone — their own sign-up funnel.
    [AnyMember("the caller's own sign-up funnel")]
    public async Task<IActionResult> Init([FromBody] OnboardingInitRequest input, CancellationToken ct)
    {
        var userId = _user.UserId;

        if (string.IsNullOrWhiteSpace(input.Email))
        {
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Validation("Email is required."));
        }

        // Checked before anything is written, so a rejected address creates no profile or role.
        if (ReservedEmail.IsBorrowed(User, input.Email))
        {
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Validation("That e-mail address can't be used."));
        }

        // A user who belongs to another business's personnel owns no business of their
        // own, so this endpoint must not hand them a trial and a business.
        var staffOfAnother = await Security.MemberRoleAssignment.IsStaffOfAnotherAsync(
            _db, userId, ct);

        // Checked before any role, profile or trial is created, so a staff member of another
        // business leaves no owner state behind.
        if (staffOfAnother)
        {
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "This sign-in belongs to a team member of another business, so it can't open a business of its own. "
                + "To start your own business, sign up with a different mobile number or e-mail.",
                null));
        }

        // The Owner role is written before the permission cache is invalidated. In the other
        // order, a permission lookup in between could cache the caller's old role set again.
        await EnsureOwnerRoleAsync(userId, ct);
        // Runs on every init, even when EnsureOwnerRoleAsync added nothing. The cost is that the
        // caller's next permission check is evaluated afresh.
        await _permissions.InvalidateAsync(userId, ct);

        var profile = await _profiles.EnsureAsync(
            userId, input.Email, input.FullName, input.Phone, input.Locale, input.MarketingOptIn, ct);

        // Best-effort: the account stands whatever the sign-up funnel does.
        try
        {
            await _leads.MarkRegisteredAsync(userId, profile.Phone, profile.Email, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Could not mark the sign-up lead for {UserId} as registered", userId);
        }

        var subscription = await _subscriptions.EnsureTrialAsync(userId, ct);

        // Signing up for a trial is a conversion of its own, keyed on the subscription
        // rather than on this request. The desktop edition has no trial, so nothing is
        // reported there.
        if (!_edition.IsDesktop && subscription.Status == SubscriptionStatus.Trialing)
        {
            // The trial's event id comes from the subscription id, not from this request. Repeated
            // init calls for the same trial therefore always report the same EventId.
            await _conversions.TrackAsync(new ConversionEvent(
                "StartTrial",
                EventId: $"trial.{subscription.Id:N}",
                OccurredAtUtc: DateTimeOffset.UtcNow,
                Subject: new ConversionSubject(
                    UserId: userId,
                    Email: !string.IsNullOrWhiteSpace(input.Email) && !PhoneIdentity.IsDerivedEmail(input.Email)
                        ? input.Email : null,
                    Phone: input.Phone,
                    UserAgent: Request.Headers.UserAgent.ToString() is { Length: > 0 } ua ? ua : null,
                    IpAddress: HttpContext.Connection.RemoteIpAddress?.ToString()),
                Properties: new Dictionary<string, string>
                {
                    // The plan the server actually granted — not anything the caller
                    // asked for.
                    ["plan"] = subscription.PlanCode,
                }), ct);
        }

        await _affiliates.AttributeAsync(userId, input.ReferralCode, profile.Email, ct);

        // The desktop edition has no email/SMS OTP verification, so the first `init`
        // there marks the profile verified outright. Subsequent `init` calls find it
        // already verified and skip the mark.
        if (_edition.IsDesktop)
        {
            if (!profile.EmailVerified)
            {
                profile = await _profiles.MarkEmailVerifiedAsync(userId, profile.Email, profile.FullName, ct);
            }
            if (!profile.PhoneVerified && !string.IsNullOrWhiteSpace(profile.Phone))
            {
                await _verification.MarkVerifiedAsync(userId, OtpChannel.Sms, ct);
                // Sending the SMS mark goes through the verification service, so the profile is
                // re-read to pick up PhoneVerified. If the re-read finds nothing, the earlier
                // profile is kept.
                profile = await _profiles.GetAsync(userId, ct) ?? profile;
            }
        }
        else if (!profile.EmailVerified && !PhoneIdentity.IsDerivedEmail(profile.Email))
        {
            await _verification.IssueAndSendAsync(userId, profile.Email, profile.FullName ?? profile.Email, ct);
        }

        var entitlement = await _entitlements.GetForUserAsync(userId, ct);
        // HasBusiness is always true here, because reaching this point means the caller was not
        // staff elsewhere and EnsureOwnerRoleAsync and EnsureTrialAsync have both run.
        return Ok(new OnboardingStateDto(profile.EmailVerified, IsOwner: true, entitlement, profile.PhoneVerified, profile.Verified, profile.Phone, profile.Email));
    }

    // Whether an e-mail address / phone number is already taken — driven off the
    // sign-up form as the user types, so they hear "already taken" before they go to
    // send a code. The e-mail is matched against the sign-in users' normalized e-mail;
    // the phone against the account profiles, counted only where the owning user exists.
    [HttpGet("availability")]
    // Pre-authentication by definition — sign-up's own duplicate check, asked
    // before there is a session.
    [AllowAnonymous]
    // Public, so gated by volume: unmetered, this would be a free way to enumerate
    // who holds an account.
    [EnableRateLimiting("public-lookup")]
    public async Task<IActionResult> Availability(
        [FromQuery] string? email, [FromQuery] string? phone, CancellationToken ct)
    {
        var emailTaken = false;
        if (!string.IsNullOrWhiteSpace(email))
        {
            // Trimmed and upper-cased with the invariant culture so it can be compared directly
            // against NormalizedEmail. Blank or null input leaves emailTaken false with no query.
            var norm = email.Trim().ToUpperInvariant();
            emailTaken = await _aegis.Users.AsNoTracking().AnyAsync(u => u.NormalizedEmail == norm, ct);
        }

        var phoneTaken = false;
        var owners = string.IsNullOrWhiteSpace(phone)
            ? Array.Empty<Guid>()
            : await _profiles.UserIdsByPhoneAsync(phone.Trim(), ct);
        // A first guess from the profile rows alone. It is refined below, so a stale profile whose
        // user is gone does not mark the number taken.
        phoneTaken = owners.Count > 0;

        var profileOwners = owners;
        if (profileOwners.Count > 0)
        {
            // Overwrites the guess above. For example, if two profiles carry the phone but neither
            // user id exists among the users, phoneTaken ends up false.
            phoneTaken = await _aegis.Users.AsNoTracking().AnyAsync(u => profileOwners.Contains(u.Id), ct);
        }

        return Ok(new AvailabilityDto(emailTaken, phoneTaken));
    }

    // The login name of the account that holds a mobile number — what the desktop
    // edition's cloud sign-in turns a typed number into, since Aegis's login takes
    // only a user name or an e-mail. An unknown (or shared) number answers 404.
    [HttpPost("login-name")]
    // Asked before there is a session, by the sign-in itself.
    [AllowAnonymous]
    [EnableRateLimiting("public-lookup")]
    public async Task<IActionResult> LoginName([FromBody] LoginNameRequest input, CancellationToken ct)
    {
        var phone = PhoneIdentity.CanonicalBdMobile(input.Login);
        var owners = phone is null ? Array.Empty<Guid>() : await _profiles.UserIdsByPhoneAsync(phone, ct);
        var userName = owners.Count == 1
            ? await _aegis.Users.AsNoTracking().Where(u => u.Id == owners[0]).Select(u => u.UserName).FirstOrDefaultAsync(ct)
            : null;
        return userName is null ? NotFound() : Ok(new LoginNameDto(userName));
    }

    // Completes e-mail verification from the token the user received.
    [HttpPost("verify-email")]
    // Completed by a token the user received, so anonymous is the point.
    [AllowAnonymous]
    [EnableRateLimiting("public-lookup")]
    public async Task<IActionResult> VerifyEmail([FromBody] VerifyEmailRequest input, CancellationToken ct)
    {
        var result = await _verification.ConfirmAsync(input.Token, ct);
        if (result.IsFailure)
        {
            return ApiResults.Problem(result.Error);
        }

        // Uses the same "registration.{userId}" form as ConfirmVerificationCode. Verifying by link
        // and verifying by code therefore report one and the same registration event for a user.
        var eventId = $"registration.{result.Value.UserId:N}";

        await _conversions.TrackAsync(new ConversionEvent(
            "CompleteRegistration",
            EventId: eventId,
            OccurredAtUtc: DateTimeOffset.UtcNow,
            Subject: new ConversionSubject(
                UserId: result.Value.UserId,
                Email: result.Value.Email,
                UserAgent: Request.Headers.UserAgent.ToString(),
                IpAddress: HttpContext.Connection.RemoteIpAddress?.ToString()),
            Properties: null), ct);

        return Ok(new { verified = true, email = result.Value.Email, eventId });
    }

    // Send a one-time code by SMS (channel "sms") or email (channel "email") to the
    // caller's own saved contact on that channel.
    [HttpPost("verification/code")]
    // Any signed-in member may be sent their own verification code.
    [AnyMember("the caller's own sign-up funnel")]
    public async Task<IActionResult> SendVerificationCode([FromBody] VerificationCodeRequest input, CancellationToken ct)
    {
        var profile = await _profiles.GetAsync(_user.UserId, ct);
        if (profile is null) return ApiResults.Problem(BusinessPlatform.Application.Common.Error.NotFound("No account profile found."));
        // Already verified — "Send" is a no-op rather than re-sending a code.
        if (profile.Verified) return Ok(new { code_sent = true });

        // For e-mail, a phone-derived address counts as no address, and the request fails with a
        // validation problem instead of mailing it.
        var destination = input.Channel == OtpChannel.Sms ? profile.Phone : RealEmail(profile.Email);
        if (string.IsNullOrWhiteSpace(destination))
        {
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Validation(
                input.Channel == OtpChannel.Sms ? "No mobile number is saved on this account. Add one in your profile first." : "No email address is saved on this account."));
        }

        return ApiResults.ToOk(await _otp.RequestAsync(new BusinessPlatform.Application.Messaging.OtpRequestInput(
            OtpPurpose.AccountVerification, input.Channel, destination, _user.UserId), ct));
    }

    [HttpPost("verification/confirm")]
    // Any signed-in member may confirm their own verification code.
    [AnyMember("the caller's own sign-up funnel")]
    public async Task<IActionResult> ConfirmVerificationCode([FromBody] VerificationConfirmRequest input, CancellationToken ct)
    {
        var profile = await _profiles.GetAsync(_user.UserId, ct);
        if (profile is null) return ApiResults.Problem(BusinessPlatform.Application.Common.Error.NotFound("No account profile found."));

        var destination = input.Channel == OtpChannel.Sms ? profile.Phone : profile.Email;
        if (string.IsNullOrWhiteSpace(destination))
        {
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Validation("Nothing to verify on that channel."));
        }

        var confirmed = await _otp.VerifyAsync(new BusinessPlatform.Application.Messaging.OtpVerifyInput(
            OtpPurpose.AccountVerification, input.Channel, destination, input.Code, _user.UserId), ct);
        if (confirmed.IsFailure) return ApiResults.Problem(confirmed.Error);

        // Verified by contact mode lands on this same account-creation completion event.
        var eventId = $"registration.{_user.UserId:N}";
        await _conversions.TrackAsync(new ConversionEvent(
            "CompleteRegistration",
            EventId: eventId,
            OccurredAtUtc: DateTimeOffset.UtcNow,
            Subject: new ConversionSubject(
                UserId: _user.UserId,
                Email: profile.Email,
                UserAgent: Request.Headers.UserAgent.ToString(),
                IpAddress: HttpContext.Connection.RemoteIpAddress?.ToString()),
            Properties: null), ct);

        return Ok(new { verified = true, email = profile.Email, eventId });
    }

    // Resend the verification link reusing the e-mail already on the account —
    // exposed on the onboarding screen. Only meaningful when the user has an
    // e-mail address; an SMS-only user has nothing to verify.
    [HttpPost("resend-verification")]
    // Any signed-in member may be re-sent their own verification e-mail.
    [AnyMember("the caller's own sign-up funnel")]
    public async Task<IActionResult> ResendVerification(CancellationToken ct)
    {
        var profile = await _profiles.GetAsync(_user.UserId, ct);
        if (profile is null) return ApiResults.Problem(BusinessPlatform.Application.Common.Error.NotFound("No account profile found."));
        // Only the e-mail flag matters here. A user with a verified e-mail gets the same code_sent
        // reply as the send endpoint and no new link.
        if (profile.EmailVerified) return Ok(new { code_sent = true });
        if (RealEmail(profile.Email) is null)
        {
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Validation("No email address is saved on this account."));
        }

        var result = await _verification.IssueAndSendAsync(_user.UserId, profile.Email, profile.FullName ?? profile.Email, ct);
        return result.IsSuccess ? Ok(new { sent = true }) : ApiResults.Problem(result.Error);
    }

    // GET /onboarding/marketing-consent — the caller's own marketing opt-in.
    [HttpGet("marketing-consent")]
    // Own account record — readable around a lapsed plan, never gated on one.
    [AnyMember("the caller's own marketing preference")]
    public async Task<IActionResult> MarketingConsent(CancellationToken ct)
    {
        var profile = await _db.AccountProfiles.AsNoTracking()
            .Where(p => p.UserId == _user.UserId)
            .Select(p => new { p.MarketingOptIn, p.MarketingUnsubscribedAtUtc })
            .FirstOrDefaultAsync(ct);

        // Derived rather than stored: an opt-in alongside an unsubscribe timestamp
        // does not read as opted-in.
        return Ok(new MarketingConsentDto(profile is { MarketingOptIn: true, MarketingUnsubscribedAtUtc: null }));
    }

    // PUT /onboarding/marketing-consent — the consent action, where the caller turns
    // their own opt-in on or off.
    [HttpPut("marketing-consent")]
    // The member's own consent switch, asked of their own account record.
    [AnyMember("the caller's own marketing preference")]
    public async Task<IActionResult> SetMarketingConsent([FromBody] MarketingConsentDto input, CancellationToken ct)
    {
        var updated = await _profiles.SetMarketingAsync(_user.UserId, input.OptedIn, ct);
        // A false result from SetMarketingAsync is answered with a bare 404 and no conversion
        // event.
        if (!updated) return NotFound();

        // Every change is recorded as its own event, keyed on time so that each
        // distinct press is a distinct event.
        var now = DateTimeOffset.UtcNow;
        await _conversions.TrackAsync(new ConversionEvent(
            "MarketingConsentChanged",
            $"marketing.{_user.UserId:N}.{now.UtcTicks}",
            now,
            new ConversionSubject(UserId: _user.UserId),
            Properties: new Dictionary<string, string> { ["opt_in"] = input.OptedIn ? "true" : "false" }), ct);
        return Ok(new MarketingConsentDto(input.OptedIn));
    }

    // "Am I set up?" — the signed-in user's verification facts and their plan's
    // feature entitlements.
    [HttpGet("state")]
    // Any signed-in member asks "am I set up?" — their own state view.
    [AnyMember("the caller's own sign-up funnel")]
    public async Task<IActionResult> State(CancellationToken ct)
    {
        var profile = await _profiles.GetAsync(_user.UserId, ct);
        var entitlement = await _entitlements.GetForUserAsync(_user.UserId, ct);
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(_user.UserId, ct);
        // The caller has a business when they own the account and it holds a subscription.
        var hasBusiness = ownerId == _user.UserId && entitlement.HasSubscription;
        // With no profile, Verified falls back to !hasBusiness, so a caller without a business is
        // not reported as unverified. The other flags default to false and the contacts to null.
        var state = new OnboardingStateDto(profile?.EmailVerified ?? false, hasBusiness, entitlement, profile?.PhoneVerified ?? false, profile?.Verified ?? !hasBusiness, profile?.Phone, profile?.Email);
        return Ok(state);
    }

    /// <summary>
    /// Returns null for blank addresses and for those PhoneIdentity marks as derived from a phone,
    /// so callers can treat both as "no e-mail".
    /// </summary>
    private static string? RealEmail(string email) =>
        !string.IsNullOrWhiteSpace(email) && !BusinessPlatform.Application.Accounts.PhoneIdentity.IsDerivedEmail(email) ? email : null;

    // The Owner role is what grants the business/tenant permissions; without it
    // every management endpoint 403s, so a brand-new caller could not actually use
    // the product. Make the caller the owner of their business once, on first init.
    private async Task EnsureOwnerRoleAsync(Guid userId, CancellationToken ct)
    {
        // With no Owner role defined, this returns without assigning anything and init carries on
        // regardless.
        var ownerRole = await _aegis.Roles.FirstOrDefaultAsync(r => r.NormalizedName == "Owner".ToUpperInvariant(), ct);
        if (ownerRole is null)
        {
            return;
        }

        // This existence check keeps repeated init calls from adding a second Owner row for the
        // same user.
        var alreadyOwns = await _aegis.UserRoles.AnyAsync(ur => ur.UserId == userId && ur.RoleId == ownerRole.Id, ct);
        if (alreadyOwns)
        {
            return;
        }

        // AssignedAt records when the first init granted ownership. Later calls return early above
        // and never touch it.
        _aegis.UserRoles.Add(new UserRole { UserId = userId, RoleId = ownerRole.Id, AssignedAt = DateTimeOffset.UtcNow });
        await _aegis.SaveChangesAsync(ct);
    }

}
