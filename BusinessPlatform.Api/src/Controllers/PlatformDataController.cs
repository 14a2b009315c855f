/*
 * Runs the operator's destructive data operations and reports on pending purge work. Business
 * erasure and account hard-delete go to their services with a re-typed confirmation value. The
 * scoped wipe goes through BusinessDataWipeService. The purge queue is read straight from the
 * outbox table in AppDbContext and built here, while the other results are shaped with ToOk or
 * ToNoContent.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security.DataOps;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Operator-side data operations: end-to-end business erasure (name re-typed), the business
/// data wipe, and the hard-delete of accounts (email re-typed).
/// </summary>
[ApiController]
[Authorize]
[Route("api/admin/platform/data")]
public sealed class PlatformDataController : ControllerBase
{
    private readonly IBusinessService _businesses;
    private readonly AccountPurgeService _accounts;
    private readonly ICurrentUser _user;
    private readonly AppDbContext _db;
    private readonly BusinessDataWipeService _wipe;

    public PlatformDataController(
        IBusinessService businesses,
        AccountPurgeService accounts,
        ICurrentUser user,
        AppDbContext db,
        BusinessDataWipeService wipe)
    {
        _businesses = businesses;
        _accounts = accounts;
        _user = user;
        _db = db;
        _wipe = wipe;
    }

    /// <summary>
    /// A null confirm name or reason is turned into an empty string, so the service always receives
    /// non-null values.
    /// </summary>
    [HttpPost("businesses/{businessId:guid}/purge")]
    public async Task<IActionResult> PurgeBusiness(
        Guid businessId, [FromBody] PurgeBusinessInput input, CancellationToken ct) =>
        (await _businesses.PurgeAsOperatorAsync(
            businessId, input.ConfirmName ?? string.Empty, input.Reason ?? string.Empty, ct)).ToNoContent();

    /// <summary>Data wipe of a business for the given scope: preview first, then wipe.</summary>
    [HttpGet("businesses/{businessId:guid}/data-wipe/preview")]
    public async Task<IActionResult> PreviewBusinessDataWipe(
        Guid businessId, [FromQuery] BusinessDataScope scope, CancellationToken ct) =>
        (await _wipe.PreviewAsOperatorAsync(businessId, scope, ct)).ToOk();

    [HttpPost("businesses/{businessId:guid}/data-wipe")]
    public async Task<IActionResult> WipeBusinessData(
        Guid businessId, [FromBody] WipeBusinessDataInput input, CancellationToken ct) =>
        (await _wipe.WipeAsOperatorAsync(businessId, input, ct)).ToOk();

    /// <summary>
    /// The acting operator's id is passed first and the target userId second. Unlike the business
    /// purge, the confirmation email and reason are forwarded as given, nulls included.
    /// </summary>
    [HttpPost("accounts/{userId:guid}/purge")]
    public async Task<IActionResult> PurgeAccount(
        Guid userId, [FromBody] PurgeAccountInput input, CancellationToken ct) =>
        (await _accounts.PurgeAsync(_user.UserId, userId, input.ConfirmEmail, input.Reason, ct)).ToOk();

    /// <summary>Erasures awaiting their purge job, with the worker's retry health.</summary>
    [HttpGet("purge-queue")]
    public async Task<IActionResult> PurgeQueue(CancellationToken ct)
    {
        // The timestamp is taken before the query and returned with the snapshot, so the client
        // knows when the queue was read.
        var now = DateTimeOffset.UtcNow;
        // Read-only query without change tracking: unprocessed Storage.Purge messages, oldest
        // first, capped at 100 rows.
        var pending = await _db.OutboxMessages.AsNoTracking()
            .Where(m => m.ProcessedAtUtc == null && m.Type == "Storage.Purge")
            .OrderBy(m => m.OccurredAtUtc).Take(100)
            .Select(m => new PurgeJobDto(
                m.Id, m.BusinessId, m.OccurredAtUtc, m.Attempts, m.Error, m.NextAttemptAtUtc))
            .ToListAsync(ct);
        // Deferred counts loaded rows that carry an error. Both counts come from the loaded list,
        // so neither can exceed 100 even when more messages are waiting.
        var deferred = pending.Count(r => r.Error is not null);
        return Ok(new PurgeQueueDto(pending.Count, deferred, now, pending));
    }
}

/// <summary>
/// Both fields are nullable so a body missing either property still binds. PurgeBusiness replaces
/// nulls with empty strings before calling the service.
/// </summary>
public sealed record PurgeBusinessInput(string? ConfirmName, string? Reason);

public sealed record PurgeAccountInput(string? ConfirmEmail, string? Reason);
