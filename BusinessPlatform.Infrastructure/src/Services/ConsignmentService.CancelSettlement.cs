using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Consignment selling (chalān → चलानी lot + आदत patti + मुनीमी khata).</summary>
public sealed partial class ConsignmentService : IConsignmentService
{
    // Cancel a आदत patti: reverse its journal, take its advances back, clear the lot's returns and wastage,
    // restore what the settlement charged the consignor, and refuse if he has already been paid more than
    // that leaves.
    private async Task<Result> CancelSettlementCoreAsync(Guid id, CancelDocument input, CancellationToken ct)
    {
        // Read untracked only to learn which party and lot to lock; the settlement is loaded again
        // after locking.
        var match = await _db.ConsignmentSettlements.AsNoTracking().Where(s => s.Id == id).Select(s => new { s.ConsignmentLotId, s.ConsignorPartyId }).FirstOrDefaultAsync(ct);
        if (match is null)
        {
            return Result.Failure(Error.NotFound("Patti not found."));
        }
        // Both locks are taken before the settlement is loaded for tracking, so the balance check
        // and the changes below see state no other cancel or payment can alter at the same moment.
        await _db.LockDocumentAsync("party", match.ConsignorPartyId, ct);
        await _db.LockDocumentAsync("consignment-lot", match.ConsignmentLotId, ct);
        var s = await _db.ConsignmentSettlements.Include(x => x.Advances).FirstAsync(x => x.Id == id, ct);
        if (await _branch.GuardDocumentAsync(s.BranchId, ct) is { } branchGuard0)
        {
            return Result.Failure(branchGuard0);
        }
        if (s.Status == DocumentStatus.Cancelled)
        {
            return Result.Failure(Error.Conflict("This patti is already cancelled."));
        }
        if (await ChangeWindow.CheckAsync(_db, s.Date, s.CreatedAtUtc, "patti " + s.Number, "cancelled", ct) is { } closedAtCancel)
        {
            return Result.Failure(closedAtCancel);
        }

        var lot = await _db.ConsignmentLots.Include(l => l.Lines).FirstAsync(l => l.Id == s.ConsignmentLotId, ct);
        var consignor = await _db.Parties.FirstAsync(p => p.Id == s.ConsignorPartyId, ct);
        // Everything the patti moved toward the consignor, including advances, so the overdraw
        // check covers the full reversal.
        var payBack = s.CommissionAmount + s.ChargesKept + s.ChargesPaidOn + s.AdvanceApplied;

        // It must not overdraw anyone: taking the advance back hands the trader cash, and restoring the
        // consignor's charges lowers what he is owed — either pushes the balance the wrong way.
        var payableNow = await ConsignmentLedger.PayableBalanceAsync(_db, s.ConsignorPartyId, ct); // negative → I owe him
        // Half a paisa of tolerance absorbs decimal rounding; e.g. payable −500 plus payBack 300
        // leaves −200, which is refused.
        if (payableNow + payBack < -0.005m)
        {
            return Result.Failure(Error.Conflict("The consignor has already been paid " + Tk(-(payableNow + payBack)) + " more than this lot's sales leave. Cancel those payments first."));
        }

        // Take what was advanced back on this patti: the consignor's balance grows and only returns when
        // the lot completes — without this the next settlement cannot apply that credit at all.
        foreach (var use in s.Advances)
        {
            var advance = await _db.ConsignmentAdvances.FirstAsync(a => a.Id == use.ConsignmentAdvanceId, ct);
            // Clamped at zero so an advance already partly released elsewhere never goes negative.
            advance.AppliedAmount = Math.Max(0, advance.AppliedAmount - use.Amount);
        }

        // Returns and wastage were recorded by this patti, so they are cleared to let the next
        // patti record them afresh.
        foreach (var line in lot.Lines)
        {
            line.QtyReturned = 0;
            line.QtyWasted = 0;
        }
        // Cancelling the patti reopens the lot: it is unsettled again and needs a new patti to complete.
        if (lot.Status == ConsignmentLotStatus.Settled)
        {
            lot.Status = ConsignmentLotStatus.Open;
        }

        // Excludes AdvanceApplied: advances are restored on the advance rows above, not on the
        // party balance.
        var payable = s.CommissionAmount + s.ChargesKept + s.ChargesPaidOn;
        consignor.Balance -= payable; // back to what was owed
        if (s.ChargesPaidOn > 0 && s.PaidOnAccountId is { } accountId)
        {
            // Those charges took cash out when the patti was made — put it back, or the money is gone.
            var account = await _db.FinancialAccounts.IgnoreQueryFilters().FirstOrDefaultAsync(a => a.Id == accountId && a.BusinessId == s.BusinessId, ct);
            if (account is null)
            {
                // Fails before saving, so none of the changes made so far are persisted.
                return Result.Failure(Error.Validation("The account the charges were paid from no longer exists."));
            }
            account.CurrentBalance += s.ChargesPaidOn;
        }

        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        // The reversal may be dated later than the patti when the patti's period is locked.
        var autoReversalDate = await BooksLock.ReversalDateAsync(_db, s.BusinessId, s.Date, today, ct);
        var reasonText = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();
        _branch.PostingBranchId = s.BranchId;
        // With nothing charged and no advance applied, no journal was posted, so there is nothing
        // to reverse.
        if (payable > 0 || s.AdvanceApplied > 0)
        {
            var autoJournal0 = await _journal.ReverseAsync(AllocationTargetType.ConsignmentSettlement, s.Id, autoReversalDate, "Cancelled patti " + s.Number + (reasonText is null ? "" : " — " + reasonText), null, ct);
            if (autoJournal0.IsFailure)
            {
                return Result.Failure(autoJournal0.Error);
            }
        }
        s.Status = DocumentStatus.Cancelled;
        s.Note = string.IsNullOrWhiteSpace(s.Note) ? "Cancelled" + (reasonText is null ? "" : ": " + reasonText) : s.Note + " · Cancelled" + (reasonText is null ? "" : ": " + reasonText);
        // Concurrency conflicts on the patti, lot, advances, party or account surface here as one
        // message and nothing is saved.
        return await _db.SaveGuardedAsync("This patti, the lot or the consignor's account was changed by someone else while it was being cancelled. Reload it and try again.", ct);
    }
}
