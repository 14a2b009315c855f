using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>SMS relay administration: gateway settings + test send, the outbound queue and its
/// log, account credits, and the SMS Top Up review queue (verify/reject, manual activation).</summary>
[ApiController]
[Authorize]
[Route("api/admin/sms")]
public sealed class SmsAdminController(
    ICurrentUser user, ISmsAdminService admin, ISmsTopUpService topUps,
    ISmsCreditService credits, IEntitlementService entitlements, ISmsLogService log) : ControllerBase
{
    [HttpGet("status")]
    public async Task<IActionResult> Status(CancellationToken ct)
        => Ok(await admin.GetStatusAsync(ct));

    [HttpPut("settings")]
    public async Task<IActionResult> UpdateSettings([FromBody] SmsSettingsInput input, CancellationToken ct)
        => Ok(await admin.UpdateSettingsAsync(input, ct));

    [HttpPost("test")]
    public async Task<IActionResult> SendTest([FromBody] SmsTestSendInput input, CancellationToken ct)
        => Ok(await admin.SendTestAsync(input, ct));

    [HttpGet("queue")]
    public async Task<IActionResult> Queue([FromServices] IMessagingQueueService queue, CancellationToken ct)
        => Ok(await queue.GetAsync(ct));

    /// <summary>The SMS log, filterable by source, failed state, free-text search
    /// (<paramref name="q"/>), account (<paramref name="ownerUserId"/>) and date window
    /// (<paramref name="days"/>), paged.</summary>
    [HttpGet("log")]
    public async Task<IActionResult> Log(
        [FromQuery] SmsLogSource? source, [FromQuery] bool? failed, [FromQuery] string? q, [FromQuery] Guid? ownerUserId,
        [FromQuery] int days = 30, [FromQuery] int page = 1, [FromQuery] int pageSize = 50, CancellationToken ct = default)
        => Ok(await log.ListAsync(new SmsLogQuery(source, failed, q, ownerUserId, days, page, pageSize), ct));

    /// <summary>The SMS Top Up order queue, optionally filtered by status, paged
    /// via the shared <see cref="BusinessPlatform.Application.Common.PageRequest"/>.</summary>
    [HttpGet("topups")]
    public async Task<IActionResult> TopUps(
        [FromQuery] PaymentVerificationStatus? status, [FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default)
        => Ok(await topUps.ListForReviewAsync(status, new PageRequest(page, pageSize), ct));

    /// <summary>Manually create + activate a top-up for a merchant, recorded against the
    /// current user.</summary>
    [HttpPost("topups/manual")]
    public async Task<IActionResult> ActivateManual([FromBody] ActivateSmsTopUp input, CancellationToken ct)
        => (await topUps.ActivateManualAsync(input, user.UserId, ct)).ToOk();

    /// <summary>Platform-wide SMS summary counts.</summary>
    [HttpGet("summary")]
    public async Task<IActionResult> Summary(CancellationToken ct)
        => Ok(await admin.GetSummaryAsync(ct));

    /// <summary>Account search for the top-up grant.</summary>
    [HttpGet("accounts/search")]
    public async Task<IActionResult> SearchAccounts([FromQuery] string q, CancellationToken ct)
        => Ok(await admin.SearchAccountsAsync(q ?? string.Empty, ct));

    [HttpPost("topups/{id:guid}/verify")]
    public async Task<IActionResult> VerifyTopUp(Guid id, CancellationToken ct)
        => (await topUps.VerifyAsync(id, user.UserId, ct)).ToOk();

    [HttpPost("topups/{id:guid}/reject")]
    public async Task<IActionResult> RejectTopUp(Guid id, [FromBody] RejectTopUpRequest input, CancellationToken ct)
        => (await topUps.RejectAsync(id, user.UserId, input.Reason, ct)).ToOk();

    /// <summary>One account's SMS balance and its 50 most recent credit entries.</summary>
    [HttpGet("accounts/{ownerUserId:guid}")]
    public async Task<IActionResult> Account(Guid ownerUserId, CancellationToken ct)
    {
        var balance = await credits.GetBalanceAsync(ownerUserId, ct);
        var entries = await credits.ListEntriesAsync(ownerUserId, take: 50, ct);
        return Ok(new { balance, entries });
    }

    /// <summary>Manually grant or deduct SMS credits for an account. The given user is resolved
    /// to its account owner first, so the adjustment lands on the owner's balance.</summary>
    [HttpPost("accounts/adjust")]
    public async Task<IActionResult> Adjust([FromBody] AdjustSmsCreditsRequest input, CancellationToken ct)
    {
        var owner = await entitlements.ResolveAccountOwnerAsync(input.OwnerUserId, ct);
        return (await credits.AdjustAsync(owner, input.Credits, input.Note, ct)).ToOk();
    }
}

public sealed record RejectTopUpRequest(string Reason);
public sealed record AdjustSmsCreditsRequest(Guid OwnerUserId, int Credits, string Note);
