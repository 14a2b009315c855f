using System.Text.Json;
using BusinessPlatform.Api.Controllers;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Approvals;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Aegis.Security.Core.Abstractions;
using ITenantContext = BusinessPlatform.Domain.Common.ITenantContext;

namespace BusinessPlatform.Api.Approvals;

/// <summary>
/// Owner-approval gate on an HTTP edge. With the approval group on, a covered
/// action's request is recorded as a pending <see cref="ApprovalRequest"/>
/// instead of running now, and the client gets a 409 ApprovalPending problem —
/// a normal, expected outcome. Only an Approval.Decide holder passes through,
/// so the action itself runs with every business rule still in place.
/// </summary>
public sealed class OwnerApprovalFilter(ApprovalKind kind, AppDbContext db, ITenantContext tenant, ICurrentUser user,
    IPermissionEvaluator permissions, IBranchAccess branches, IUserDirectory users, IPushSender push) : IAsyncActionFilter
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var ct = context.HttpContext.RequestAborted;
        // Requests with no tenant or no signed-in user are not gated here.
        if (!tenant.HasTenant || !user.IsAuthenticated) { await next(); return; }

        // The policy is small and read per request.
        var enabled = await ApprovalPolicy.LoadAsync(db, tenant.BusinessId, ct);
        // Both the business's enabled groups and the per-request reasons in Applies must call for
        // approval before anything is held.
        if (!enabled.Contains(ApprovalPolicy.GroupOf(kind)) || !Applies(context)) { await next(); return; }

        // The owner's own pass.
        if ((await permissions.GetEffectiveStringsAsync(user.UserId, ct)).Contains("Approval.Decide")) { await next(); return; }

        // Key the pending row off the request, not the response: Created carries
        // the new entity while Updated carries null.
        var target = TargetOf(context);
        // The first argument that is neither an id nor the cancellation token is taken as the
        // body, so the action's parameter order decides what gets stored and replayed.
        var payload = context.ActionArguments.Values.FirstOrDefault(v => v is not null and not Guid and not CancellationToken);
        var described = await ApprovalDescriber.DescribeAsync(db, branches, kind, target, payload, ct);
        // A null description means the target was not found; the action runs so its own not-found
        // answer is returned instead of a queued request for nothing.
        if (described is null) { await next(); return; }                      // target gone — let the action say so
        if (described.Value.OutOfReach)
        {
            context.Result = new ObjectResult(new { error = "That record belongs to another branch." }) { StatusCode = StatusCodes.Status403Forbidden };
            return;
        }

        // A gate the request can refuse now must refuse now, not be queued.
        var subject = kind switch
        {
            ApprovalKind.InvoiceVoid or ApprovalKind.InvoiceCorrect or ApprovalKind.InvoiceCancel => "invoice",
            ApprovalKind.PurchaseEdit or ApprovalKind.PurchaseVoid or ApprovalKind.PurchaseCorrect => "purchase",
            ApprovalKind.PaymentVoid or ApprovalKind.PaymentCorrect or ApprovalKind.MoneyCorrect => "payment",
            ApprovalKind.SalesReturnVoid => "salesReturn",
            ApprovalKind.PurchaseReturnVoid => "purchaseReturn",
            ApprovalKind.AdjustmentVoid => "adjustment",
            ApprovalKind.WaiverCancel => "waiver",
            _ => null,
        };
        // Purchase edits are checked against the "edited" window, Correct kinds against
        // "corrected", and every other kind with a subject against "cancelled". Kinds with no
        // subject, or requests with no target id, skip this check.
        var refusal = subject is not null && target is { } dId
            ? await WindowGate.RefusalAsync(db, subject, dId,
                kind == ApprovalKind.PurchaseEdit ? "edited" : kind is ApprovalKind.InvoiceCorrect or ApprovalKind.PurchaseCorrect or
                ApprovalKind.PaymentCorrect or ApprovalKind.MoneyCorrect ? "corrected" : "cancelled", ct)
            : null;
        if (refusal is not null)
        {
            context.Result = new ObjectResult(new { error = refusal }) { StatusCode = StatusCodes.Status400BadRequest };
            return;
        }

        // Correct* rewrites the prior row's money rather than reversing it: its
        // booking checks exist only inside the real call. Run it here — in a
        // transaction that is always rolled back — so a refusal fails now, at
        // the requester, and the queued change surfaces in the summary.
        var summary = described.Value.Summary;
        // Only the four Correct kinds get a trial run; other kinds are queued on the strength of
        // the window check alone.
        if (kind is ApprovalKind.InvoiceCorrect or ApprovalKind.PurchaseCorrect or ApprovalKind.PaymentCorrect or ApprovalKind.MoneyCorrect
            && target is { } id)
        {
            var verdict = await TryCorrectionAsync(context.HttpContext.RequestServices, id, payload, ct);
            if (verdict.Error is not null)
            {
                context.Result = new ObjectResult(new { error = verdict.Error }) { StatusCode = StatusCodes.Status400BadRequest };
                return;
            }
            // For example a summary "Invoice #12 · 1,500" with a replacement total of 1250.5
            // becomes "Invoice #12 · 1,500 → 1,250.5".
            if (verdict.Total is { } replacement) summary = $"{described.Value.Summary} → {replacement:#,##0.##}";
        }

        var entry = new ApprovalRequest
        {
            Kind = kind,
            TargetId = target,
            Summary = summary,
            Amount = described.Value.Amount,
            // Carried in the same web JSON shape the executor deserializes.
            PayloadJson = payload is null ? null : JsonSerializer.Serialize(payload, payload.GetType(), Json),
            Reason = Truncate(ReasonOf(payload), 512),
            // Falls back to the branch the client is working in.
            BranchId = described.Value.BranchId
                ?? (Guid.TryParse(context.HttpContext.Request.Headers["X-Branch-Id"], out var b) ? b : null),
            RequestedByUserId = user.UserId,
            RequestedAtUtc = DateTimeOffset.UtcNow,
        };
        db.ApprovalRequests.Add(entry);

        // An empty owner id here means no owner was found, so no bell or push is sent, but the
        // request is still saved.
        var ownerId = await db.Businesses.AsNoTracking()
            .Where(x => x.Id == tenant.BusinessId).Select(x => x.OwnerUserId).FirstOrDefaultAsync(ct);

        // The owner's bell, naming the requester. Bilingual.
        var dispName = (await users.GetDisplayNamesAsync(new[] { user.UserId }, ct)).GetValueOrDefault(user.UserId) ?? "Staff";
        var bell = $"অনুমোদন দরকার · Approval needed — {dispName}";
        if (ownerId != Guid.Empty)
        {
            db.UserNotifications.Add(new UserNotification
            {
                BusinessId = tenant.BusinessId,
                AegisUserId = ownerId,
                Type = UserNoticeType.ApprovalRequest,
                Title = bell,
                Body = entry.Summary,
                LinkUrl = "/settings/approvals",
            });
        }
        // One save commits the pending request and the owner's notification together.
        await db.SaveChangesAsync(ct);

        // …and the owner's phone, where there is one — best-effort on purpose.
        // The request is already saved; a push that fails must cost nothing
        // further up the stack, and cancellation of the request must not cancel
        // the courier.
        if (ownerId != Guid.Empty)
        {
            // CancellationToken.None is used so a client that disconnects after the save does not
            // abort the push.
            try { await push.SendToUsersAsync(new[] { ownerId }, new PushMessage(bell, entry.Summary, "/settings/approvals", "approval"), CancellationToken.None); }
            catch (Exception) { /* the queue is the truth; the push is a courtesy */ }
        }

        // The 409 carries the new request's id so the client can track it; entry.Id is read after
        // the save so it holds the stored value.
        context.Result = new ObjectResult(new ProblemDetails
        {
            Status = StatusCodes.Status409Conflict,
            Title = "ApprovalPending",
            Detail = "মালিকের অনুমোদনের জন্য পাঠানো হয়েছে — মালিক অনুমোদন দিলে এটি কার্যকর হবে। Sent to the owner for approval — it will take effect once they approve it.",
            Extensions = { ["approvalId"] = entry.Id, ["pendingApproval"] = true },
        }) { StatusCode = StatusCodes.Status409Conflict };
    }

    /// <summary>
    /// Runs the correction through its real handler and throws the running
    /// transaction away. This is the one place the edge knows a Correct
    /// request's type.
    /// </summary>
    private async Task<(string? Error, decimal? Total)> TryCorrectionAsync(
        IServiceProvider services, Guid id, object? input, CancellationToken ct)
    {
        // Starts as a refusal so a payload that matches no Correct type is rejected rather than
        // queued unchecked.
        var verdict = ((string?)"The correction's details are missing.", (decimal?)null);
        var creditScope = services.GetRequiredService<CreditLimitScope>();
        // The credit-limit gate is switched off for the trial so a correction is judged the same
        // way the executor will judge it once approved; the flag is reset in the finally below,
        // even when the handler throws.
        await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // The executor saves under a suppressed gate — without that here, a
            // correction the limit refuses would be judged (and rejected) at the
            // requester's edge, while the owner could have approved it at the
            // executor's.
            creditScope.Suppressed = true;
            // Clearing before and after the trial keeps entities loaded by the describer out of
            // the rolled-back work, and keeps the trial's tracked changes out of the
            // SaveChangesAsync that stores the pending row.
            db.ChangeTracker.Clear();
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            try
            {
                switch (input)
                {
                    case CorrectSalesInvoice c:
                        var sv = await services.GetRequiredService<ISalesService>().CorrectAsync(id, c, ct);
                        // GrandTotal is the corrected document's new total, which the caller
                        // appends to the summary; payment corrections report no total.
                        verdict = sv.IsFailure ? (sv.Error.Message, null) : (null, sv.Value.GrandTotal);
                        break;
                    case CorrectPurchase p:
                        var pv = await services.GetRequiredService<IPurchaseService>().CorrectAsync(id, p, ct);
                        verdict = pv.IsFailure ? (pv.Error.Message, null) : (null, pv.Value.GrandTotal);
                        break;
                    case CorrectPayment f:
                        var pr = await services.GetRequiredService<IPaymentService>().CorrectAsync(id, f, ct);
                        verdict = pr.IsFailure ? (pr.Error.Message, null) : (null, null);
                        break;
                    case CorrectMoneyMovement m:
                        var mr = await services.GetRequiredService<IPaymentService>().CorrectMoneyAsync(id, m, ct);
                        verdict = mr.IsFailure ? (mr.Error.Message, null) : (null, null);
                        break;
                }
            }
            catch (BusinessRuleException ex) { verdict = (ex.Message, null); }
            finally
            {
                creditScope.Suppressed = false;

                // …and the decision never happened: the transaction is thrown
                // away once the verdict is in hand.
                await tx.RollbackAsync(ct);
                db.ChangeTracker.Clear();
            }
        });
        return verdict;
    }

    /// <summary>
    /// Whether the gate covers this request: stock adjustments and
    /// revaluations only for their value-changing reasons, every other kind
    /// always.
    /// </summary>
    private bool Applies(ActionExecutingContext context)
    {
        // A stock adjustment is gated unless its reason is Initial.
        if (kind == ApprovalKind.Adjustment)
            return context.ActionArguments.Values.OfType<CreateAdjustment>().Any(a => a.Reason != AdjustmentReason.Opening);
        // A revaluation, single or bulk, is gated unless its reason is Initial or Recount; Recount
        // is exempt here but not for plain adjustments.
        if (kind == ApprovalKind.Revaluation)
            return context.ActionArguments.Values.OfType<RevalueStockBulk>().Any(r => r.Reason is not (AdjustmentReason.Opening or AdjustmentReason.CountCorrection))
                || context.ActionArguments.Values.OfType<RevalueStock>().Any(r => r.Reason is not (AdjustmentReason.Opening or AdjustmentReason.CountCorrection));
        return true;
    }

    /// <summary>
    /// Route ids named "id" or "waiverId" come first; balance adjustments carry their target as
    /// AccountId inside the body instead.
    /// </summary>
    private static Guid? TargetOf(ActionExecutingContext context)
    {
        foreach (var name in new[] { "id", "waiverId" })
            if (context.ActionArguments.TryGetValue(name, out var v) && v is Guid g) return g;
        return context.ActionArguments.Values.OfType<AdjustBalanceInput>().FirstOrDefault()?.AccountId;
    }

    private static string? ReasonOf(object? input) => input switch
    {
        CancelDocument c => c.Reason,
        CorrectSalesInvoice c => c.Reason,
        CorrectPurchase c => c.Reason,
        CorrectPayment c => c.Reason,
        CorrectMoneyMovement c => c.Reason,
        CancelWaiverInput c => c.Reason,
        WaivePartyBalance w => w.Note,
        AdjustPartyBalance a => a.Remarks,
        AdjustBalanceInput a => a.Remarks,
        CreateAdjustment a => a.Note,
        RevalueStockBulk r => r.Note,
        RevalueStock r => r.Note,
        UpdatePurchase p => p.Notes,
        _ => null,
    };

    private static string? Truncate(string? s, int max) => s is not null && s.Length > max ? s[..max] : s;
}
