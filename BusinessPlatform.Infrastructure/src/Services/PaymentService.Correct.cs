using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    /// <summary>
    /// Corrects a recorded payment by replacing it. See
    /// <see cref="ISalesDocumentService.CorrectAsync"/> for the shape of the
    /// rule; what is different here is that the two vouchers belong to the
    /// same two directions, always, and the linked invoice — when there is one
    /// — is corrected by the invoice rather than by the payment.
    /// </summary>
    private async Task<Result<PaymentDto>> CorrectCoreAsync(Guid id, CorrectPayment? input, CancellationToken ct)
    {
        var body = input?.Payment;
        if (body is null) return Error.Validation("Send the corrected voucher.");
        if (body.ClientRef is not { } clientRef)
            return Error.Validation("A correction needs its own reference, so a retry can never record the money twice.");
        // Owner top-ups are refused because the correction would otherwise add capital alongside
        // the replacement.
        if (body.OwnerTopUp is not null)
            return Error.Validation("সংশোধনের সময়ে মালিকের টাকা যোগ করা যাবে না — আগে Capital-এ গিয়ে যোগ করুন। Owner's money can't be added while correcting; add it from Capital first.");
        if (input!.Reason?.Length > ReasonMax)
            return Error.Validation($"Keep the reason under {ReasonMax} characters.");

        // One correction at a time.
        //
        // Two browser tabs reading the same voucher would both see a live one;
        // without this the second would find the row already cancelled only
        // after the first had written, and would then be told the status had
        // changed — true, but the confusing version of it. More importantly,
        // two payments can replace one voucher and the receipt's running
        // balance is a single value, so the two cancels would serialise and
        // then subtract the same amount twice. Serialised, one of them reads
        // a cancelled original and stops.
        await UnitOfWork.LockDocumentAsync(_db, "payment", id, ct);

        var original = await _db.Payments.AsNoTracking()
            .Where(p => p.Id == id)
            .Select(p => new
            {
                p.Number, p.Status, p.Date, p.CreatedAtUtc, p.BusinessId,
                p.BranchId, p.Direction, p.PartyId, p.FinancialAccountId,
                p.Amount, p.OriginDocumentId, p.ReplacedByPaymentId, p.JobId,
            })
            .FirstOrDefaultAsync(ct);
        if (original is null) return Error.NotFound("Payment not found.");

        // The branch check runs before the voucher's status or bill is revealed in any message.
        var denied = await _branch.GuardDocumentAsync(original.BranchId, ct);
        if (denied is not null) return denied.Value;

        var noun = original.Direction == PaymentDirection.In ? "receipt" : "payment";
        // Keyed by the correction's own reference rather than by the
        // replacement-points-here link.
        //
        // The link closes only when the replacement SAVES, which is after
        // this has read, and a correction is two writes and two pushes. A
        // second click in that gap would find the original still live and
        // record a second replacement. The reference is stamped before
        // either write, so it is the mark that holds that window shut.
        var existing = await _db.Payments.AsNoTracking()
            .Where(p => p.ClientRef == clientRef)
            .Select(p => new { p.Id, p.ReplacesPaymentId })
            .FirstOrDefaultAsync(ct);
        // A matching reference is only a replay when its row replaces this same voucher; any other
        // match means the reference was reused, and recording again would hide that.
        if (existing is not null)
        {
            // A replay of the click that already corrected this voucher.
            return existing.ReplacesPaymentId == id
                ? await DtoAsync(existing.Id, ct)
                : Error.Conflict("That reference already belongs to another voucher. Reload and try again.");
        }

        if (original.Status == DocumentStatus.Cancelled)
        {
            // The replacement is looked up only to name it in the message; a cancel with no link
            // has nothing to point to.
            var replacement = original.ReplacedByPaymentId is { } by
                ? await LinkAsync(by, ct)
                : null;
            return Error.Conflict(
                original.ReplacedByPaymentId is not null
                    ? $"This {noun} was already corrected as {replacement?.Number}. Open that one instead."
                    : $"This {noun} is cancelled, so there is nothing to correct.");
        }

        // A bill carries its own money, and the place to change that is on
        // the bill. Correcting the payment here would move cash that the bill
        // still claims — the two would stop agreeing, and the collection line
        // against that customer's own name would disagree too.
        if (original.OriginDocumentId is { } originId)
        {
            // When the bill's number can't be found, the message falls back to "a bill".
            var origin = await OriginNumberAsync(originId, ct);
            return Error.Conflict($"This money was taken with {origin ?? "a bill"} itself. Correct that bill and its payment is corrected with it.");
        }

        // Checked against the original's own date and creation time, before any write, so a
        // voucher outside the window is refused untouched.
        var dateDenied = await ChangeWindow.CheckAsync(
            _db, original.Date, original.CreatedAtUtc,
            $"{noun} {original.Number}", "corrected", ct);
        if (dateDenied is not null) return dateDenied.Value;

        // Only the direction and the counterparty are fixed; the amount, the account and the date
        // may differ in the replacement.
        if (body.Direction != original.Direction
            || body.PartyId != original.PartyId)
        {
            return Error.Validation($"A correction can't change who the {noun} is with. Cancel it and record a new one.");
        }

        // Back the original out of everything it ever reached, the same
        // way a cancel does, and record the replacement.
        // A backdated voucher is re-recorded on today.
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        // Replay is forced off so the create step records fresh money instead of treating this
        // body as a repeat. A job left empty in the correction keeps the original's job.
        body = body with
        {
            Date = original.Date < today ? today : original.Date,
            IsReplay = false,
            JobId = body.JobId ?? original.JobId,
        };

        var reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason!.Trim();
        // The cancel runs before the create, so the original's amount is backed out before the
        // replacement adds its own.
        var cancelled = await CancelCoreAsync(
            id,
            new CancelDocument(reason is null ? "corrected" : $"corrected, {reason}"),
            ct);
        // A failed cancel stops here, before anything new is recorded.
        if (cancelled.IsFailure) return (Result<PaymentDto>)cancelled.Error!;

        var created = await CreateCoreAsync(body, ct);
        // If the create fails after the cancel succeeded, the error is returned as it stands and
        // the original remains cancelled.
        if (created.IsFailure) return (Result<PaymentDto>)created.Error!;

        // Filled in afterwards, like a converted job is: the replacement
        // cannot name the row it is replacing before that row's number and
        // timestamp exist.
        var newId = created.Value.Id;
        // The replacement must be a new, live row carrying this correction's
        // own reference.
        if (newId == id
            || !await _db.Payments.AsNoTracking().AnyAsync(p => p.Id == newId
                && p.ClientRef == clientRef && p.Status != DocumentStatus.Cancelled, ct))
        {
            return Error.Conflict($"The corrected {noun} could not be recorded, so nothing was changed. Reload and try again.");
        }

        // Both rows are loaded tracked so the two links are written in one guarded save; if that
        // save fails, the original stays cancelled and the replacement carries no link to it.
        var row = await _db.Payments.FirstAsync(p => p.Id == newId, ct);
        var subject = await _db.Payments.FirstAsync(p => p.Id == id, ct);
        row.ReplacesPaymentId = id;
        subject.ReplacedByPaymentId = newId;
        // The replacement keeps the original's creation time, so the change window is measured
        // from when the money was first recorded rather than from the correction.
        row.CreatedAtUtc = original.CreatedAtUtc;
        row.CorrectedAtUtc = DateTimeOffset.UtcNow;

        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            $"This {noun} was changed by someone else while it was being corrected, so nothing was recorded. Reload it and try again.", ct);
        if (saved.IsFailure) return (Result<PaymentDto>)saved.Error!;

        return await DtoAsync(newId, ct);
    }
}
