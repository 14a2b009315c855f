using System.Text.Json;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// One body covers both halves of the partner sign-up: it creates the account (what <c>POST /auth/register/company</c> does for the
/// other tracks) and records the referral setup. It lives on its own route rather than <c>/api/auth/register</c> so it doesn't
/// collide with the company register endpoint's exact-match path.
/// </summary>
public sealed record AffiliateRegisterRequest(
    string Email, string FullName, string Phone, string Locale, string DesiredCode,
    PayoutMethod PayoutMethod = PayoutMethod.Manual, string? PayoutAccountNumber = null,
    string? PayoutAccountName = null, string? PayoutBankName = null);

/// <summary>
/// The partner (affiliate) programme — what a company uses to join it and read its own codes, referrals and commission.
/// </summary>
[ApiController]
[Authorize]
[Route("api/affiliate")]
public sealed class AffiliateController : ControllerBase
{
    private readonly ICurrentUser _user;
    private readonly IAffiliateService _affiliates;
    private readonly IAccountProfileService _profiles;
    private readonly AegisDbContext _aegis;
    private readonly Aegis.Security.Core.Abstractions.IPermissionEvaluator _permissions;
    private readonly IEmailVerificationService _verification;
    private readonly ISignupLeadService _leads;
    private readonly Microsoft.Extensions.Logging.ILogger<AffiliateController> _log;

    public AffiliateController(
        ICurrentUser user, IAffiliateService affiliates, IAccountProfileService profiles, AegisDbContext aegis,
        Aegis.Security.Core.Abstractions.IPermissionEvaluator permissions, IEmailVerificationService verification,
        ISignupLeadService leads, Microsoft.Extensions.Logging.ILogger<AffiliateController> log)
    {
        _user = user;
        _affiliates = affiliates;
        _profiles = profiles;
        _aegis = aegis;
        _permissions = permissions;
        _verification = verification;
        _leads = leads;
        _log = log;
    }

    /// <summary>Confirm a referral code is real and, if asked to, start tracking the visitor.</summary>
    [HttpGet("resolve")]
    [AllowAnonymous]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("public-read")]
    public async Task<IActionResult> Resolve([FromQuery] string code, [FromQuery] bool track = false, CancellationToken ct = default)
        => Ok(await _affiliates.ResolveAsync(code ?? string.Empty, track, ct));

    /// <summary>
    /// Whether a referral code is free — for the sign-up form's "check availability" button.
    /// Unaddressed by purpose: it's the same answer every caller gets, and the form needs it before the caller has a code at all.
    /// </summary>
    [HttpGet("code-available")]
    [AllowAnonymous]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("public-read")]
    public async Task<IActionResult> CodeAvailable([FromQuery] string code, CancellationToken ct)
        => Ok(await _affiliates.CheckCodeAsync(code ?? string.Empty, ct));

    /// <summary>The programme's terms as they stand — commission, recurring, discount and minimum payout.</summary>
    [HttpGet("terms")]
    [AllowAnonymous]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("public-read")]
    public async Task<IActionResult> Terms(CancellationToken ct)
    {
        var s = await _affiliates.GetSettingsAsync(ct);
        return Ok(new { s.Enabled, s.CommissionPercent, s.RecurringCommission, s.DiscountPercent, s.DiscountCycle, s.MinPayoutAmount });
    }

    /// <summary>Where the caller stands in the programme.</summary>
    [HttpGet("me")]
    public async Task<IActionResult> Me(CancellationToken ct)
    {
        var profile = await _profiles.GetAsync(_user.UserId, ct);
        return Ok(await _affiliates.GetMeAsync(_user.UserId, profile?.Email, profile?.FullName, ct));
    }

    /// <summary>Join the programme as a company — what the partner sign-up does once the account exists.</summary>
    [HttpPost("join")]
    public async Task<IActionResult> Join([FromBody] JoinAffiliateInput input, CancellationToken ct)
        => (await _affiliates.JoinAsync(_user.UserId, input, ct)).ToOk();

    /// <summary>
    /// Create the account and enrol it as a partner in one step — what <c>POST /auth/register/company</c> does, plus the referral
    /// setup. The code is checked first so an account is never created around a code the programme didn't accept.
    /// <para>It's handed out of the front door like <c>register/company</c> is, so it carries no gate of its own — but it can only
    /// create the caller's own account, and only when the programme is open, so it's as safe as what it's modelled on.</para>
    /// </summary>
    [HttpPost("register")]
    [BusinessPlatform.Api.Security.AnyMember("the caller's own partner sign-up")]
    public async Task<IActionResult> Register([FromBody] AffiliateRegisterRequest input, CancellationToken ct)
    {
        // Each check below returns before anything is written, so a rejected request leaves no
        // role, profile or partner record behind.
        if (string.IsNullOrWhiteSpace(input.Email)) return ApiResults.Problem(Error.Validation("Email is required."));
        // ReservedEmail.IsBorrowed is given the caller's claims as well as the address, so whether
        // an address is refused can depend on who is asking, not only on the address.
        if (ReservedEmail.IsBorrowed(User, input.Email))
            return ApiResults.Problem(Error.Validation("That e-mail address can't be used."));
        if (string.IsNullOrWhiteSpace(input.DesiredCode)) return ApiResults.Problem(Error.Validation("Choose your referral code."));

        // The code is checked before the settings and before any write. A code that fails here
        // stops the sign-up with a conflict and creates no account.
        var check = await _affiliates.CheckCodeAsync(input.DesiredCode, ct);
        if (!check.Available) return ApiResults.Problem(Error.Conflict(check.Reason ?? "That referral code is not available."));

        // This open-programme check runs after the code check, so a caller can learn a code is
        // taken even while the programme is closed.
        var settings = await _affiliates.GetSettingsAsync(ct);
        if (!settings.Enabled)
            return ApiResults.Problem(Error.Forbidden("The affiliate programme is not open right now."));

        // The account being enrolled is always the authenticated caller's. Nothing in the body can
        // point the writes at another user.
        var userId = _user.UserId;

        // Grant the `Affiliate` member role and make sure the profile exists.
        await EnsureAffiliateRoleAsync(userId, ct);
        // The role was just written to the Aegis store, so the caller's cached permissions are
        // dropped here; otherwise later calls could still be judged without the Affiliate role.
        await _permissions.InvalidateAsync(userId, ct);
        // The profile is ensured with emailVerified false. That is why the verification mail at
        // the end goes out unless the profile already existed as verified.
        var profile = await _profiles.EnsureAsync(userId, input.Email, input.FullName, input.Phone, input.Locale, marketingOptIn: false, ct);

        // The visitor's lead is now registered. Failing to mark it doesn't undo a real sign-up.
        try { await _leads.MarkRegisteredAsync(userId, profile.Phone, profile.Email, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _log.LogWarning(ex, "Could not mark the sign-up lead for {UserId} as registered", userId); }

        // The display name falls back to the e-mail when FullName is blank, so the partner record
        // never gets an empty name.
        var joined = await _affiliates.JoinAsync(userId, new JoinAffiliateInput(
            string.IsNullOrWhiteSpace(input.FullName) ? input.Email : input.FullName, input.Email, input.Phone,
            input.DesiredCode, input.PayoutMethod, input.PayoutAccountNumber, input.PayoutAccountName, input.PayoutBankName), ct);
        // If joining fails, the role and profile written above stay in place. Only the partner
        // record is missing, and the request returns the join error.
        if (!joined.IsSuccess) return ApiResults.Problem(joined.Error);

        // Verification mail is sent only after a successful join, so a failed join never mails the
        // caller.
        if (!profile.EmailVerified)
            await _verification.IssueAndSendAsync(userId, profile.Email, profile.FullName ?? profile.Email, ct);

        return Ok(joined.Value);
    }

    /// <summary>
    /// Grants the `Affiliate` Aegis member role. Idempotent, and a no-op if the role doesn't exist.
    /// </summary>
    private async Task EnsureAffiliateRoleAsync(Guid userId, CancellationToken ct)
    {
        const string name = "Affiliate";
        // The lookup is on NormalizedName against the upper-cased constant, so it matches however
        // the role's display name is cased.
        var role = await _aegis.Roles.FirstOrDefaultAsync(r => r.NormalizedName == name.ToUpperInvariant(), ct);
        // When the role isn't defined this returns quietly and the sign-up goes on without it.
        if (role is null) return;

        // This check keeps repeat calls from adding a second user-role row. Two calls at once can
        // both pass it, and then it comes down to what the store allows on that pair.
        var already = await _aegis.UserRoles.AnyAsync(ur => ur.UserId == userId && ur.RoleId == role.Id, ct);
        if (already) return;

        _aegis.UserRoles.Add(new Aegis.Security.Core.Entities.Joins.UserRole
        {
            UserId = userId, RoleId = role.Id, AssignedAt = DateTimeOffset.UtcNow,
        });
        // Saves at once and separately from the partner join, so the role grant is committed even
        // if the join later fails.
        await _aegis.SaveChangesAsync(ct);
    }

    [HttpPut("payout-account")]
    public async Task<IActionResult> UpdatePayoutAccount([FromBody] UpdatePayoutAccountInput input, CancellationToken ct)
        => (await _affiliates.UpdatePayoutAccountAsync(_user.UserId, input, ct)).ToOk();

    [HttpPost("codes")]
    public async Task<IActionResult> CreateCode([FromBody] UpsertAffiliateCodeInput input, CancellationToken ct)
        => (await _affiliates.CreateMyCodeAsync(_user.UserId, input, ct)).ToOk();

    [HttpPut("codes/{couponId:guid}")]
    public async Task<IActionResult> UpdateCode(Guid couponId, [FromBody] UpsertAffiliateCodeInput input, CancellationToken ct)
        => (await _affiliates.UpdateMyCodeAsync(_user.UserId, couponId, input, ct)).ToOk();

    /// <summary>
    /// Page and size go straight into PageRequest. Any bounds on them are whatever PageRequest or
    /// the service enforces.
    /// </summary>
    [HttpGet("referrals")]
    public async Task<IActionResult> Referrals([FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default)
        => Ok(await _affiliates.ListMyReferralsAsync(_user.UserId, new PageRequest(page, pageSize), ct));

    [HttpGet("commissions")]
    public async Task<IActionResult> Commissions([FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default)
        => Ok(await _affiliates.ListMyCommissionsAsync(_user.UserId, new PageRequest(page, pageSize), ct));

    [HttpGet("payouts")]
    public async Task<IActionResult> Payouts(CancellationToken ct)
        => Ok(await _affiliates.ListMyPayoutsAsync(_user.UserId, ct));

    /// <summary>The portal's chart over the last <paramref name="days"/> days.</summary>
    [HttpGet("trend")]
    public async Task<IActionResult> Trend([FromQuery] int days = 30, CancellationToken ct = default)
        => Ok(await _affiliates.GetMyTrendAsync(_user.UserId, days, ct));

    [HttpPost("payouts")]
    public async Task<IActionResult> RequestPayout([FromBody] RequestPayoutInput input, CancellationToken ct)
        => (await _affiliates.RequestPayoutAsync(_user.UserId, input, ct)).ToOk();
}
