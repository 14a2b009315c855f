using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Accounts;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Administration of the platform itself — systems-owner only. Grant or adjust a
/// business owner's subscription, change their plan, suspend or resume access, and
/// add free months as compensation. Every action is recorded in the plan-change
/// history the platform-health figures are built from.
/// </summary>
[ApiController]
[Authorize]
[Route("api/admin/platform")]
public sealed class PlatformAdminController(
    ICurrentUser user,
    IPlatformAdminService platform,
    IPlatformInsightsService insights,
    AegisDbContext aegis,
    IPermissionEvaluator permissions,
    IAccountProfileService profiles) : ControllerBase
{
    /// <summary>The headline figures for the whole platform.</summary>
    [HttpGet("overview")]
    public async Task<IActionResult> Overview(CancellationToken ct)
        => Ok(await platform.GetOverviewAsync(ct));

    /// <summary>Sign-up → email verified → subscribing → creating records.</summary>
    [HttpGet("funnel")]
    public async Task<IActionResult> Funnel([FromQuery] int days = 30, CancellationToken ct = default)
        => Ok(await platform.GetActivationFunnelAsync(days, ct));

    /// <summary>Accounts and revenue by the channel through which they signed up.</summary>
    [HttpGet("channels")]
    public async Task<IActionResult> Channels(CancellationToken ct)
        => Ok(await platform.GetChannelStatsAsync(ct));

    /// <summary>The platform's progress, period by period.</summary>
    [HttpGet("trend")]
    public async Task<IActionResult> Trend(
        [FromQuery] string? grain = null, [FromQuery] int periods = 12, CancellationToken ct = default)
        => Ok(await platform.GetTrendAsync(
            string.Equals(grain, "week", StringComparison.OrdinalIgnoreCase), Math.Clamp(periods, 2, 24), ct));

    /// <summary>Messages sent and received on one day (UTC+6), broken down
    /// by statement and by business. No date defaults to today.</summary>
    [HttpGet("messaging/day")]
    public async Task<IActionResult> MessagingDay(
        [FromServices] IMessagingStatsService stats, [FromQuery] DateOnly? date, CancellationToken ct)
    {
        // The day is taken in UTC+6, not UTC. At 20:00 UTC it is already 02:00 on the next day at
        // UTC+6, so "today" here can be one day ahead of the UTC date.
        var today = DateOnly.FromDateTime(DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(6)).DateTime);
        // A date in the future, or more than 400 days before today, is replaced by today rather
        // than rejected. For example, tomorrow or a date 401 days back both return today's
        // figures.
        var onDay = date is { } d && d <= today && d >= today.AddDays(-400) ? d : today;
        return Ok(await stats.GetDayAsync(onDay, ct));
    }

    /// <summary>Which channels work — and how many accounts are behind each.</summary>
    [HttpGet("messaging")]
    public async Task<IActionResult> Messaging([FromServices] IMessagingStatsService stats, CancellationToken ct)
        => Ok(await stats.GetAsync(ct));

    /// <summary>Signals that an account is at risk of cancelling.</summary>
    [HttpGet("health")]
    public async Task<IActionResult> Health(CancellationToken ct)
        => Ok(await platform.GetHealthAsync(ct));

    /// <summary>Net subscriber growth and paid plan mix over time.</summary>
    [HttpGet("growth")]
    public async Task<IActionResult> Growth(CancellationToken ct)
        => Ok(await insights.GetGrowthAsync(ct));

    /// <summary>Cohort retention — what share of each month's sign-ups are still with us.</summary>
    [HttpGet("retention")]
    public async Task<IActionResult> Retention(
        [FromQuery] int months = 12, CancellationToken ct = default)
        => Ok(await insights.GetRetentionAsync(months, ct));

    /// <summary>Recurring revenue month by month.</summary>
    [HttpGet("revenue")]
    public async Task<IActionResult> Revenue([FromQuery] int months = 12, CancellationToken ct = default)
        => Ok(await platform.GetRevenueAsync(months, ct));

    /// <summary>Proper monthly income statements — revenue less the platform's day-to-day expenses.</summary>
    [HttpGet("income")]
    public async Task<IActionResult> Income([FromQuery] int months = 12, CancellationToken ct = default)
        => Ok(await insights.GetIncomeAsync(months, ct));

    /// <summary>How the business owners on the platform break down: plan, business type and size.</summary>
    [HttpGet("businesses/summary")]
    public async Task<IActionResult> BusinessSummary(CancellationToken ct)
        => Ok(await insights.GetBusinessSummaryAsync(ct));

    /// <summary>Every business owner on the platform, with business details, usage
    /// and subscription. Real businesses only by default — demo seed data is shown
    /// only when <paramref name="demo"/> is set. Searchable, filterable and sortable.</summary>
    [HttpGet("businesses")]
    public async Task<IActionResult> Businesses(
        [FromQuery] string? search, [FromQuery] BusinessType? type,
        [FromQuery] string? size, [FromQuery] string? sort, [FromQuery] bool demo = false,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default)
        => Ok(await insights.ListBusinessesAsync(
            new PlatformBusinessFilter(search, type, size, sort, demo),
            new PageRequest(page, pageSize), ct));

    /// <summary>One account in full — and everything the business keeps, so a support
    /// engineer can see what is going on:
    /// profile and activation, businesses (with subscription, usage and contact
    /// details), its subscription and plan-change history, records and activity.</summary>
    [HttpGet("accounts/{userId:guid}")]
    public async Task<IActionResult> Account(Guid userId, CancellationToken ct)
        => await insights.GetAccountAsync(userId, ct) is { } account
            ? Ok(account)
            : ApiResults.Problem(Error.NotFound("No account was found with that id."));

    /// <summary>Every plan started, upgraded, downgraded or cancelled, newest first.</summary>
    [HttpGet("subscriptions")]
    public async Task<IActionResult> Subscriptions(
        [FromQuery] string? search, [FromQuery] SubscriptionStatus? status,
        [FromQuery] Guid? planId, [FromQuery] bool demo = false,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default)
        => Ok(await platform.ListSubscriptionsAsync(
            new AdminSubscriptionFilter(search, status, planId, demo), new PageRequest(page, pageSize), ct));

    /// <summary>One business's subscription, with its full history.</summary>
    [HttpGet("subscriptions/{ownerId:guid}")]
    public async Task<IActionResult> Subscription(Guid ownerId, CancellationToken ct)
        => await platform.GetSubscriptionAsync(ownerId, ct) is { } detail
            ? Ok(detail)
            : ApiResults.Problem(Error.NotFound("No subscription found for this account."));

    /// <summary>Suspends the account, with a reason, until it is resumed.</summary>
    [HttpPost("subscriptions/{ownerId:guid}/suspend")]
    public async Task<IActionResult> Suspend(
        Guid ownerId, [FromBody] SuspendSubscriptionInput input, CancellationToken ct)
        => ApiResults.ToOk(await platform.SuspendAsync(ownerId, input.Reason, user.UserId, ct));

    /// <summary>Lifts a suspension.</summary>
    [HttpPost("subscriptions/{ownerId:guid}/resume")]
    public async Task<IActionResult> Resume(Guid ownerId, CancellationToken ct)
        => ApiResults.ToOk(await platform.ResumeAsync(ownerId, user.UserId, ct));

    /// <summary>Extends the account's access as a payment waiver.</summary>
    [HttpPost("subscriptions/{ownerId:guid}/add-free-months")]
    public async Task<IActionResult> AddFreeMonths(
        Guid ownerId, [FromBody] AddFreeMonthsInput input, CancellationToken ct)
        => ApiResults.ToOk(await platform.AddFreeMonthsAsync(ownerId, input.Months, user.UserId, ct));

    /// <summary>How the business would be charged for moving to <paramref name="planId"/>.</summary>
    [HttpGet("subscriptions/{ownerId:guid}/migration-preview")]
    public async Task<IActionResult> MigrationPreview(
        Guid ownerId, [FromQuery] Guid planId, [FromQuery] BillingCycle cycle, CancellationToken ct)
        => ApiResults.ToOk(await platform.PreviewMigrationAsync(ownerId, planId, cycle, ct));

    /// <summary>Changes the account's plan outright.</summary>
    [HttpPost("subscriptions/{ownerId:guid}/change-plan")]
    public async Task<IActionResult> ChangePlan(
        Guid ownerId, [FromBody] ChangePlanInput input, CancellationToken ct)
        => ApiResults.ToOk(await platform.ChangePlanAsync(ownerId, input, user.UserId, ct));

    /// <summary>
    /// Grants a business owner an active subscription without going through checkout —
    /// for an account that cannot pay online, or any situation that needs it. Pair with
    /// <see cref="AddFreeMonths"/> if the grant need not be charged for at all. When
    /// asked, the owner role is assigned too, and the account's email is marked verified.
    /// </summary>
    [HttpPost("subscriptions/{ownerId:guid}/grant")]
    public async Task<IActionResult> Grant(
        Guid ownerId, [FromBody] GrantSubscriptionInput input, CancellationToken ct)
    {
        var result = await platform.GrantAsync(ownerId, input, user.UserId, ct);

        // The role and email steps run only after a successful grant. A failed grant leaves the
        // account untouched, and the failure is returned as it came.
        if (result.IsSuccess)
        {
            if (input.AssignOwnerRole)
            {
                await EnsureOwnerRoleAsync(ownerId, ct);
                // This runs whenever the role was asked for, even if the account already held it
                // or no Owner role exists. EnsureOwnerRoleAsync does not report which of those
                // cases happened.
                await permissions.InvalidateAsync(ownerId, ct);
            }

            // The systems owner opens their own account, so we are certain of who they are —
            // there is no reason to make them confirm an email they own.
            var user = await aegis.Users.FirstOrDefaultAsync(u => u.Id == ownerId, ct);
            if (user is not null)
            {
                if (!user.EmailConfirmed)
                {
                    user.EmailConfirmed = true;
                    // The confirmation is saved before the profile is updated. If the profile call
                    // then fails, the account stays confirmed.
                    await aegis.SaveChangesAsync(ct);
                }
                // The profile is marked on every grant, even when the email was already confirmed.
                // When the account has no email, the user name is used, and failing that an empty
                // string.
                await profiles.MarkEmailVerifiedAsync(
                    ownerId, user.Email ?? user.UserName ?? "", user.DisplayName, ct);
            }
        }

        // The grant's own result is returned. The role and email steps add nothing to it.
        return ApiResults.ToOk(result);
    }

    /// <summary>
    /// Confirms a sign-up's email address the administrator has verified directly — for when
    /// the confirmation link emailed to the owner never reaches them (delivery problems, a
    /// transcription error in the address, or simply no email configured) and the account
    /// would otherwise be stuck waiting on a link that isn't working.
    /// </summary>
    /// <remarks>
    /// Deliberately idempotent and safe to call on an already-verified account.
    /// </remarks>
    [HttpPost("users/{userId:guid}/verify-email")]
    public async Task<IActionResult> VerifyUserEmail(Guid userId, CancellationToken ct)
    {
        var user = await aegis.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null)
        {
            return ApiResults.Problem(Error.NotFound("That user account no longer exists."));
        }

        // The write happens only when the flag actually changes. Calling this on a verified
        // account costs no save.
        if (!user.EmailConfirmed)
        {
            user.EmailConfirmed = true;
            await aegis.SaveChangesAsync(ct);
        }

        // This runs even for an already-confirmed account, so repeated calls reach the same state.
        // It uses the same fallback as Grant: email, then user name, then an empty string.
        await profiles.MarkEmailVerifiedAsync(userId, user.Email ?? user.UserName ?? "", user.DisplayName, ct);
        return Ok(new { updated = true });
    }

    /// <summary>Sends a notice from the platform's systems owner to a group of account
    /// users, or to one.</summary>
    [HttpPost("announcements")]
    public async Task<IActionResult> SendAnnouncement(
        [FromBody] SendAnnouncement input, CancellationToken ct)
    {
        // A notice to one named account resolves to that account before it reaches the
        // service — so the service need not know about accounts at all.
        Guid? singleUserId = null;
        // The audience is compared trimmed and case-insensitively, so " User " counts. A null
        // audience skips the lookup, and singleUserId stays null.
        if (string.Equals(input.Audience?.Trim(), "user", StringComparison.OrdinalIgnoreCase))
        {
            var email = input.UserEmail?.Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                return ApiResults.Problem(
                    Error.Validation("A user email is required for a single-user announcement."));
            }
            // Upper-casing matches the normalized columns. The value is checked against both email
            // and user name, so an account found only by user name is also reached.
            var normalized = email.ToUpperInvariant();
            // If more than one account matches, the first row returned is the one used.
            singleUserId = await aegis.Users.AsNoTracking()
                .Where(u => u.NormalizedEmail == normalized || u.NormalizedUserName == normalized)
                .Select(u => (Guid?)u.Id)
                .FirstOrDefaultAsync(ct);
            // An unknown address stops the request before anything is sent.
            if (singleUserId is null)
            {
                return ApiResults.Problem(Error.NotFound("No user was found with that email."));
            }
        }

        // singleUserId is null for every audience other than a single user.
        var result = await platform.BroadcastAsync(input, singleUserId, user.UserId, ct);
        return ApiResults.ToOk(result);
    }

    /// <summary>Every announcement already sent — audience, how many read it, when.</summary>
    [HttpGet("announcements")]
    public async Task<IActionResult> ListAnnouncements([FromQuery] int take = 50, CancellationToken ct = default)
    {
        var sent = await platform.ListAnnouncementsAsync(take, ct);
        // Distinct keeps the id list small when one sender sent many announcements.
        var senderIds = sent.Select(s => s.SentByUserId).Distinct().ToList();

        // The senders' emails live on their accounts, so they are looked up in one
        // query and merged in memory.
        var emails = await aegis.Users.AsNoTracking()
            .Where(u => senderIds.Contains(u.Id))
            .Select(u => new { u.Id, Email = u.Email })
            .ToDictionaryAsync(u => u.Id, u => u.Email ?? "", ct);

        // A sender with no matching account, or no email, shows as an empty string rather than
        // failing the list.
        return Ok(sent.Select(s => new
        {
            id = s.Id, title = s.Title, body = s.Body, linkUrl = s.LinkUrl,
            audience = s.Audience,
            sentBy = emails.GetValueOrDefault(s.SentByUserId, ""),
            s.SentAtUtc, s.Recipients, s.ReadCount,
        }));
    }

    /// <summary>Gives the account the Owner role if it does not already hold it.</summary>
    private async Task EnsureOwnerRoleAsync(Guid userId, CancellationToken ct)
    {
        // "Owner" is upper-cased so it matches the normalized role name. If no such role exists,
        // nothing is assigned and no error is raised.
        var ownerRole = await aegis.Roles.FirstOrDefaultAsync(r => r.NormalizedName == "Owner".ToUpperInvariant(), ct);
        if (ownerRole is null) return;
        // The lookup for an existing row keeps the call repeatable, so a second grant does not add
        // a duplicate user-role row.
        if (await aegis.UserRoles.AnyAsync(ur => ur.UserId == userId && ur.RoleId == ownerRole.Id, ct)) return;

        aegis.UserRoles.Add(new UserRole { UserId = userId, RoleId = ownerRole.Id, AssignedAt = DateTimeOffset.UtcNow });
        await aegis.SaveChangesAsync(ct);
    }
}
