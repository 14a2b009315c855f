using System.Text.Json;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Approvals;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Api.Approvals;

[ApiController]
[Route("api/approvals")]
public sealed class ApprovalsController(
    AppDbContext db, ITenantContext tenant, ICurrentUser user, IUserDirectory users,
    IServiceProvider services) : TenantControllerBase
{
    [HttpGet("policy")]
    [AnyMember("which actions need the owner's approval — staff screens say so before the tap")]
    public async Task<IActionResult> GetPolicy(CancellationToken ct)
    {
        var current = await ApprovalPolicy.LoadAsync(db, tenant.BusinessId, ct);
        return Ok(new ApprovalPolicyDto([.. current], [.. ApprovalPolicy.Groups.Keys]));
    }

    [HttpPut("policy")]
    public async Task<IActionResult> SavePolicy([FromBody] SaveApprovalPolicy input, CancellationToken ct)
    {
        // Only known group keys are kept, and they stay in Groups order; unknown or duplicate
        // names in the input are dropped, and a null list saves an empty value, which turns every
        // approval off.
        var value = string.Join(",", ApprovalPolicy.Groups.Keys.Where(k => input.Enabled?.Contains(k) == true));
        var setting = await db.BusinessSettings.FirstOrDefaultAsync(s => s.Key == "approval.actions", ct);
        if (setting is null) db.BusinessSettings.Add(new BusinessSetting { Key = "approval.actions", Value = value });
        else setting.Value = value;
        await db.SaveChangesAsync(ct);
        // The reply is parsed from the value just stored, so the client sees exactly what will be
        // applied.
        return Ok(new ApprovalPolicyDto([.. ApprovalPolicy.Parse(value)], [.. ApprovalPolicy.Groups.Keys]));
    }

    /// <summary>
    /// The inbox, both tabs. "decided" folds every non-pending status into one tab rather
    /// than several thin ones — the owner reads it as "what's been dealt with" and the row's
    /// status badge + DecisionNote carry the outcome. Ordered newest-first within each.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? status, [FromQuery] int page = 1, [FromQuery] int pageSize = 30,
        CancellationToken ct = default)
    {
        var paging = new PageRequest(page, pageSize);
        IQueryable<ApprovalRequest> query = db.ApprovalRequests.AsNoTracking();
        // Any status other than "decided", including none or a misspelling, shows the pending tab.
        query = status == "decided"
            ? query.Where(r => r.Status != ApprovalStatus.Pending)
            : query.Where(r => r.Status == ApprovalStatus.Pending);
        // Counted before paging so the total covers every page of the chosen tab.
        var total = await query.CountAsync(ct);

        var rows = await query
            .OrderByDescending(r => r.RequestedAtUtc)
            .Skip(paging.Skip)
            .Take(paging.NormalizedSize)
            .ToListAsync(ct);

        var dtos = await ToDtosAsync(rows, ct);
        return Ok(new PagedResult<ApprovalRowDto>(dtos, total, paging.NormalizedPage, paging.NormalizedSize));
    }

    /// <summary>Just the count, for the settings sidebar's red dot.</summary>
    [HttpGet("pending-count")]
    public async Task<IActionResult> PendingCount(CancellationToken ct)
        => Ok(new { count = await db.ApprovalRequests.CountAsync(r => r.Status == ApprovalStatus.Pending, ct) });

    /// <summary>
    /// Pending approvals on one record — the strip above a sale, purchase or hand-over, so a
    /// member who must not see the approvals inbox is still told "অনুমোদন চলছে" with who
    /// asked and why. What the caller can do about it: withdraw their own.
    /// </summary>
    [HttpGet("pending")]
    [AnyMember("pending approvals on a record the member can open")]
    public async Task<IActionResult> Pending([FromQuery] Guid? targetId, [FromQuery] string? kind, CancellationToken ct)
    {
        // Nothing to match → nothing. Without this a bare GET /api/approvals/pending answers
        // "every record you may see", which is a bigger list than anyone asked for.
        if (targetId is null && string.IsNullOrWhiteSpace(kind)) return Ok(Array.Empty<ApprovalRowDto>());

        IQueryable<ApprovalRequest> query = db.ApprovalRequests.AsNoTracking().Where(r => r.Status == ApprovalStatus.Pending);
        if (targetId is { } t) query = query.Where(r => r.TargetId == t);
        else
        {
            // No target: "what's waiting for me?" — that is the caller's own requests.
            var me = user.UserId;
            query = query.Where(r => r.RequestedByUserId == me);
        }
        // An unrecognised kind is ignored rather than rejected, so the filter then falls back to
        // the target or requester alone.
        if (Enum.TryParse<ApprovalKind>(kind, true, out var k)) query = query.Where(r => r.Kind == k);

        // At most 20 rows are returned, newest first.
        var rows = await query.OrderByDescending(r => r.RequestedAtUtc).Take(20).ToListAsync(ct);
        return Ok(await ToDtosAsync(rows, ct));
    }

    /// <summary>A staff member's own requests, newest first.</summary>
    [HttpGet("mine")]
    [AnyMember("a staff member's own approval requests")]
    public async Task<IActionResult> Mine(CancellationToken ct)
    {
        var me = user.UserId;
        var rows = await db.ApprovalRequests.AsNoTracking()
            .Where(r => r.RequestedByUserId == me)
            .OrderByDescending(r => r.RequestedAtUtc)
            .Take(50)
            .ToListAsync(ct);
        return Ok(await ToDtosAsync(rows, ct));
    }

    /// <summary>
    /// A staff member takes back their own pending request.
    /// Marked withdrawn rather than erased: the row is still the record of what was asked.
    /// </summary>
    [HttpPost("{id:guid}/withdraw")]
    [AnyMember("a staff member takes back their own pending request")]
    public async Task<IActionResult> Withdraw(Guid id, CancellationToken ct)
    {
        var me = user.UserId;
        // A single conditional update: it matches only the caller's own request while it is still
        // Pending, so a withdraw that races an owner's decision either wins outright or changes
        // nothing.
        var affected = await db.ApprovalRequests
            .Where(r => r.Id == id && r.RequestedByUserId == me && r.Status == ApprovalStatus.Pending)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.Status, ApprovalStatus.Withdrawn)
                .SetProperty(r => r.DecidedByUserId, me)
                .SetProperty(r => r.DecidedAtUtc, DateTimeOffset.UtcNow), ct);
        // Zero rows covers already decided, not the caller's, and unknown id alike; all three get
        // the same conflict.
        return affected == 1
            ? NoContent()
            : ApiResults.Problem(Error.Conflict("This request was already decided."));
    }

    [HttpPost("{id:guid}/reject")]
    public async Task<IActionResult> Reject(Guid id, [FromBody] DecideApproval input, CancellationToken ct)
    {
        // The reject note is stored by the claim itself, so the notification read that follows
        // sees it.
        if (!await ClaimAsync(id, ApprovalStatus.Rejected, input?.Note, ct))
            return ApiResults.Problem(Error.Conflict("This request was already decided."));
        await NotifyRequesterAsync(id, ct);
        return NoContent();
    }

    [HttpPost("{id:guid}/approve")]
    public async Task<IActionResult> Approve(Guid id, [FromBody] DecideApproval input, CancellationToken ct)
    {
        // Loaded before the claim, with no tracking, so ExecuteAsync replays exactly the stored
        // payload and target; a missing id becomes 404 here rather than a conflict from the claim.
        var request = await db.ApprovalRequests.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct);
        if (request is null) return ApiResults.Problem(Error.NotFound("Approval request not found."));

        // The claim goes in before the operation runs, so a second approve or a reject that
        // arrives while the operation is running finds the row no longer Pending and gets a
        // conflict instead of running it twice.
        if (!await ClaimAsync(id, ApprovalStatus.Approved, input?.Note, ct))
            return ApiResults.Problem(Error.Conflict("This request was already decided."));

        Result outcome;
        try
        {
            outcome = await ExecuteAsync(request, ct);
        }
        catch (BusinessRuleException ex)
        {
            // A business-rule refusal carries its own message through as the conflict text and
            // becomes the row's DecisionNote.
            outcome = Result.Failure(Error.Conflict(ex.Message));
        }
        catch (Exception)
        {
            // An opaque 500 would leave the row stuck at Approved, so it is reported as a failure.
            outcome = Result.Failure(Error.Conflict("This could not be confirmed. Open the record to see whether it was done; ask again if it was not."));
        }

        if (outcome.IsSuccess)
        {
            // Speed only: the staff member hears of it now rather than on her next page load.
            await NotifyRequesterAsync(id, ct);
            return NoContent();
        }

        // The operation did not go through — mark the row Failed with the reason rather
        // than leaving it Approved-but-unexecuted.
        db.ChangeTracker.Clear();
        // Runs after the failed claim's execution; only the Status and DecisionNote change, so
        // DecidedByUserId and DecidedAtUtc keep the approver's claim values. The
        // ChangeTracker.Clear above drops whatever the failed service call left tracked, so no
        // later SaveChangesAsync on this context (the notification) writes those half-made
        // changes.
        await db.ApprovalRequests.Where(r => r.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.Status, ApprovalStatus.Failed)
                .SetProperty(r => r.DecisionNote, Truncate(outcome.Error.Message, 1024)), CancellationToken.None);
        await NotifyRequesterAsync(id, CancellationToken.None);
        return ApiResults.Problem(outcome.Error);
    }

    /// <summary>Tell the member who asked — approved, rejected, or failed — at the moment it
    /// is decided. Nobody is told about their own decision.</summary>
    private async Task NotifyRequesterAsync(Guid id, CancellationToken ct)
    {
        try
        {
            var row = await db.ApprovalRequests.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct);
            // Only sent when the decider is not the requester, so a member never gets a notice
            // about a request they decided themselves.
            if (row is null || row.RequestedByUserId == user.UserId) return;

            // Any status other than Approved or Rejected, in practice Failed, reads "could not be
            // done".
            var (verbBn, verbEn) = row.Status == ApprovalStatus.Approved
                ? ("অনুমোদিত", "Approved")
                : row.Status == ApprovalStatus.Rejected
                    ? ("প্রত্যাখ্যাত", "Rejected")
                    : ("করা যায়নি", "Could not be done");
            // The title carries its own Bangla + English; it does not change with the
            // recipient's locale.
            var title = $"{verbBn} · {verbEn} — {row.Summary}";
            // The decision note is shown when there is one; otherwise the body repeats the
            // summary.
            var body = string.IsNullOrWhiteSpace(row.DecisionNote) ? row.Summary : row.DecisionNote!;

            db.UserNotifications.Add(new Domain.Notifications.UserNotification
            {
                BusinessId = tenant.BusinessId,
                AegisUserId = row.RequestedByUserId,
                Type = Domain.Enums.UserNoticeType.ApprovalDecided,
                Title = Truncate(title, 200),
                Body = body,
                LinkUrl = "/settings/approvals",
            });
            await db.SaveChangesAsync(ct);

            // The push is sent with CancellationToken.None so it is not cut off once the bell row
            // is saved, even if the caller's request is aborted.
            await services.GetRequiredService<Application.Notifications.IPushSender>().SendToUsersAsync(
                [row.RequestedByUserId],
                new Application.Notifications.PushMessage(title, body, "/settings/approvals", "approval"),
                CancellationToken.None);
        }
        catch
        {
            // The bell row and the push are best-effort; a failed notification must not
            // turn a decided request into an error for the owner.
        }
    }

    /// <summary>
    /// One-shot transition: only succeeds while still Pending, so two owners approving at
    /// once (or an approve racing a reject) can't both execute. Returns false if lost the race.
    /// </summary>
    private async Task<bool> ClaimAsync(Guid id, ApprovalStatus to, string? note, CancellationToken ct)
    {
        var me = user.UserId;
        var now = DateTimeOffset.UtcNow;
        // Notes are trimmed and cut to 1024 characters; a null note clears DecisionNote.
        var trimmed = Truncate(note?.Trim(), 1024);
        var affected = await db.ApprovalRequests
            .Where(r => r.Id == id && r.Status == ApprovalStatus.Pending)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.Status, to)
                .SetProperty(r => r.DecidedByUserId, me)
                .SetProperty(r => r.DecidedAtUtc, now)
                .SetProperty(r => r.DecisionNote, trimmed), ct);
        // Exactly one row changed means this call won the transition out of Pending.
        return affected == 1;
    }

    /// <summary>
    /// Re-runs the captured operation as the requester, with the clock pinned to the moment
    /// it was asked for.
    /// </summary>
    private async Task<Result> ExecuteAsync(ApprovalRequest r, CancellationToken ct)
    {
        // Both scopes are disposed when the method returns, so the pinned clock and the acting
        // user apply only to this one replayed call and never to the notification that follows.
        using var asked = WindowClock.Begin(r.RequestedAtUtc);
        using var _ = OnBehalfOf.Begin(r.RequestedByUserId);

        switch (r.Kind)
        {
            case ApprovalKind.SalesCorrection:
                // The owner's approval also counts as confirming a sale that goes over the credit
                // limit, so the replay is not refused again for the limit the owner has just
                // accepted.
                return await Svc<ISalesService>().CorrectAsync(
                    RequiredTarget(r), ConfirmedByApprover(Deserialize<CorrectSalesInvoice>(r)), ct);
            case ApprovalKind.PurchaseCorrection:
                return await Svc<IPurchaseService>().CorrectAsync(RequiredTarget(r), Deserialize<CorrectPurchase>(r), ct);
            case ApprovalKind.PaymentCorrection:
                return await Svc<IPaymentService>().CorrectAsync(RequiredTarget(r), Deserialize<CorrectPayment>(r), ct);
            case ApprovalKind.ReceiptCorrection:
                return await Svc<IPaymentService>().CorrectMoneyAsync(RequiredTarget(r), Deserialize<CorrectMoneyMovement>(r), ct);
            case ApprovalKind.SalesCancel:
                return await Svc<ISalesService>().CancelAsync(RequiredTarget(r),
                    r.PayloadJson is null ? new CancelDocument(null) : Deserialize<CancelDocument>(r), ct);
            case ApprovalKind.SalesExchangeCancel:
                return await Svc<ISalesExchangeService>().CancelExchangeAsync(RequiredTarget(r),
                    r.PayloadJson is null ? new CancelDocument(null) : Deserialize<CancelDocument>(r), ct);
            case ApprovalKind.MarkParcelUndelivered:
                return await Svc<ISalesService>().ReturnUndeliveredAsync(RequiredTarget(r),
                    r.PayloadJson is null ? new ReturnParcel(null, null, false, null) : Deserialize<ReturnParcel>(r), ct);
            case ApprovalKind.PurchaseUpdate:
                return await Svc<IPurchaseService>().UpdateAsync(RequiredTarget(r), Deserialize<UpdatePurchase>(r), ct);
            case ApprovalKind.PurchaseCancel:
                return await Svc<IPurchaseService>().CancelAsync(RequiredTarget(r),
                    r.PayloadJson is null ? new CancelDocument(null) : Deserialize<CancelDocument>(r), ct);
            case ApprovalKind.AdjustStock:
                return await Svc<IInventoryAdjustmentService>().CreateAsync(Deserialize<CreateAdjustment>(r), ct);
            case ApprovalKind.ReverseAdjustment:
                return await Svc<IInventoryAdjustmentService>().ReverseAsync(RequiredTarget(r), ct);
            case ApprovalKind.RevalueStock:
            {
                // A plain text check on the stored JSON picks the bulk or the single revaluation:
                // any payload containing the quoted key "lines", in any letter case, is read as
                // RevalueStockBulk.
                var bulk = r.PayloadJson?.Contains("\"lines\"", StringComparison.OrdinalIgnoreCase) == true;
                return bulk
                    ? await Svc<IInventoryAdjustmentService>().RevalueBulkAsync(Deserialize<RevalueStockBulk>(r), ct)
                    : await Svc<IInventoryAdjustmentService>().RevalueAsync(Deserialize<RevalueStock>(r), ct);
            }
            case ApprovalKind.CancelTransit:
                return await Svc<IStockTransferService>().CancelAsync(RequiredTarget(r),
                    r.PayloadJson is null ? null : Deserialize<CancelDocument>(r).Reason, ct);
            case ApprovalKind.WaiveAmount:
                return await Svc<BusinessPlatform.Application.Parties.IPartyService>()
                    .WaiveAsync(RequiredTarget(r), Deserialize<WaivePartyBalance>(r), ct);
            case ApprovalKind.CancelWaiver:
            {
                var parties = Svc<BusinessPlatform.Application.Parties.IPartyService>();
                var target = RequiredTarget(r);
                // With no payload the reason becomes an empty string, and a payload whose Reason
                // is null does too; CancelWaiverAsync never receives null.
                var reason = r.PayloadJson is null
                    ? ""
                    : Deserialize<Controllers.CancelWaiverInput>(r).Reason ?? "";
                return await parties.CancelWaiverAsync(target, reason, ct);
            }
            case ApprovalKind.BalanceAdjustment:
                return await Svc<BusinessPlatform.Application.Parties.IPartyService>()
                    .AdjustBalanceAsync(RequiredTarget(r), Deserialize<AdjustPartyBalance>(r), ct);
            case ApprovalKind.CashierBalanceAdjustment:
                return await Svc<BusinessPlatform.Application.Finance.IPaymentService>().AdjustBalanceAsync(Deserialize<AdjustBalanceInput>(r), ct);
            case ApprovalKind.RefundCancel:
                return await Svc<ISalesReturnService>().CancelAsync(RequiredTarget(r),
                    r.PayloadJson is null ? new CancelDocument(null) : Deserialize<CancelDocument>(r), ct);
            case ApprovalKind.PurchaseReturnCancel:
                return await Svc<Application.Purchases.IPurchaseReturnService>().CancelAsync(RequiredTarget(r),
                    r.PayloadJson is null ? new CancelDocument(null) : Deserialize<CancelDocument>(r), ct);
            case ApprovalKind.ReceiptCancel:
                return await Svc<IPaymentService>().CancelAsync(RequiredTarget(r),
                    r.PayloadJson is null ? new CancelDocument(null) : Deserialize<CancelDocument>(r), ct);
            default:
                return Result.Failure(Error.Validation("Unknown request kind."));
        }
    }

    private async Task<List<ApprovalRowDto>> ToDtosAsync(
        IReadOnlyList<ApprovalRequest> rows, CancellationToken ct)
    {
        // Requester and decider ids are gathered into one distinct list so all names come from a
        // single directory call; an unknown name shows as "—".
        var nameIds = rows.Select(r => r.RequestedByUserId)
            .Concat(rows.Select(r => r.DecidedByUserId).OfType<Guid>())
            .Distinct()
            .ToList();
        var names = await users.GetDisplayNamesAsync(nameIds, ct);

        return rows.Select(r => new ApprovalRowDto(
            r.Id,
            r.Kind.ToString(),
            ApprovalPolicy.GroupOf(r.Kind),
            r.Status.ToString(),
            r.TargetId,
            r.Summary,
            r.Amount,
            r.Reason,
            r.BranchId,
            r.RequestedByUserId,
            names.GetValueOrDefault(r.RequestedByUserId) ?? "—",
            r.RequestedAtUtc,
            r.DecidedByUserId is { } d ? names.GetValueOrDefault(d) ?? "—" : null,
            r.DecidedAtUtc,
            r.DecisionNote)).ToList();
    }

    /// <summary>The owner's approval of a sales correction also confirms going over the
    /// customer's credit limit.</summary>
    private static CorrectSalesInvoice ConfirmedByApprover(CorrectSalesInvoice c)
        => c with { Sale = c.Sale with { ConfirmOverCreditLimit = true } };

    /// <summary>
    /// Cuts by UTF-16 code units, so a string of 1025 units keeps its first 1024.
    /// </summary>
    private static string? Truncate(string? s, int max) => s is not null && s.Length > max ? s[..max] : s;

    /// <summary>
    /// Both a missing payload and JSON that deserializes to null throw a BusinessRuleException,
    /// which Approve reports as a conflict.
    /// </summary>
    private T Deserialize<T>(ApprovalRequest r) where T : class
        => (r.PayloadJson is not null
               ? JsonSerializer.Deserialize<T>(r.PayloadJson, OwnerApprovalFilter.Json)
               : null)
           ?? throw new BusinessRuleException("The request's details are missing.");

    private Guid RequiredTarget(ApprovalRequest r)
        => r.TargetId ?? throw new BusinessRuleException("The request names no record.");

    private TService Svc<TService>() where TService : notnull => services.GetRequiredService<TService>();
}
