/*
 * Cancels a consignment advance (a dadon) paid out to a consignor. The consignor party is locked
 * first, then the dadon is checked against its branch, its status, any amount already applied
 * against it and the change window. Once the checks pass, the money goes back to the account it
 * was paid from and the party balance is credited. The journal entries are reversed, and the dadon
 * and its payment are both marked cancelled. Every change is saved in one guarded save.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Storage;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ConsignmentService : IConsignmentService
{
    /// <summary>
    /// Guard failures come back as Result failures rather than exceptions, and they stop the cancel
    /// before anything is modified.
    /// </summary>
    private async Task<Result> CancelAdvanceCoreAsync(
        Guid id,
        CancelDocument input,
        CancellationToken ct)
    {
        // Only the consignor id is read, untracked, so the party lock can be taken before the
        // dadon is loaded for editing. The Guid? cast turns a missing row into null.
        var advanceId = await _db.ConsignmentAdvances
            .AsNoTracking()
            .Where(a => a.Id == id)
            .Select(a => (Guid?)a.ConsignorPartyId)
            .FirstOrDefaultAsync(ct);

        if (advanceId is not { } partyId)
            return Result.Failure(Error.NotFound("Dadon not found."));

        // Party first, then the dadon.
        await UnitOfWork.LockDocumentAsync(_db, "party", partyId, ct);

        // Loaded only after the lock. FirstAsync throws if the row disappears between the two
        // reads.
        var adv = await _db.ConsignmentAdvances.FirstAsync(a => a.Id == id, ct);

        if (await _branch.GuardDocumentAsync(adv.BranchId, ct) is { } branchGuard)
            return Result.Failure(branchGuard);

        // Without this check a second cancel would credit the account and the party a second time.
        if (adv.Status == DocumentStatus.Cancelled)
            return Result.Failure(Error.Conflict("This dadon is already cancelled."));

        // The dadon's remainder left the account in full, so losing it to anything
        // but the advance itself would lose track of money. What was applied
        // against it was taken back either by a patti or by a receipt from the bepari.
        const decimal Epsilon = 0.005m;
        // Small rounding amounts are treated as zero. An applied amount of 0.004 passes, while
        // 0.01 blocks the cancel.
        if (adv.AppliedAmount > Epsilon)
        {
            // Looks for any live settlement that used this dadon. If none is found, the applied
            // amount is put down to a receipt from the bepari.
            var reversed = await _db.ConsignmentSettlementAdvances
                .AsNoTracking()
                .Join(
                    _db.ConsignmentSettlements.AsNoTracking(),
                    u => u.ConsignmentSettlementId,
                    s => s.Id,
                    (u, s) => new { u, s })
                .Where(x =>
                    x.u.ConsignmentAdvanceId == id &&
                    x.s.Status != DocumentStatus.Cancelled)
                .Select(x => x.s.Number)
                .FirstOrDefaultAsync(ct);

            return reversed is null
                ? Result.Failure(Error.Conflict(
                    $"{Tk(adv.AppliedAmount)} of this dadon was paid back by the bepari (a receipt). Cancel that receipt first."))
                : Result.Failure(Error.Conflict(
                    $"A patti ({reversed}) already took {Tk(adv.AppliedAmount)} of this dadon back. Cancel that patti first."));
        }

        var receiptPayment = await _db.Payments.FirstAsync(p => p.Id == adv.PaymentId, ct);

        if (await ChangeWindow.CheckAsync(_db, adv.Date, adv.CreatedAtUtc, $"dadon {receiptPayment.Number}", "cancelled", ct) is { } windowGuard)
            return Result.Failure(windowGuard);

        // The money that left goes back into the account it left.
        var fromAccount = await _db.FinancialAccounts
            .FirstOrDefaultAsync(a => a.Id == adv.FinancialAccountId, ct);

        if (fromAccount is null)
            return Result.Failure(Error.Validation("The account this money left no longer exists."));

        var party = await _db.Parties.FirstAsync(p => p.Id == adv.ConsignorPartyId, ct);

        // Example: a 5,000 dadon adds 5,000 to the account and lowers the party balance by 5,000.
        fromAccount.CurrentBalance += adv.Amount;
        // Taking the advance back FROM the bepari credits him toward what he owes.
        party.Balance -= adv.Amount;

        var today = (await BusinessClock.TodayAsync(_db, ct)).Item1;
        // BooksLock picks the reversal's posting date from the dadon's date, its creation time and
        // today, and that date is passed to ReverseAsync.
        var postingDate = await BooksLock.CancelDateAsync(
            _db, adv.BusinessId, adv.FinancialAccountId, adv.Date, adv.CreatedAtUtc, today, ct);

        var note = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();

        // Set on the shared branch service just before ReverseAsync runs.
        _branch.PostingBranchId = adv.BranchId;
        var reversal = await _journal.ReverseAsync(
            AllocationTargetType.ConsignmentAdvance,
            adv.Id,
            postingDate,
            $"Cancelled dadon {receiptPayment.Number}{(note is null ? "" : $" — {note}")}",
            null, ct);

        // Returning here skips the save, so the balance and status changes in this method are not
        // saved.
        if (reversal.IsFailure)
            return Result.Failure(reversal.Error);

        adv.Status = DocumentStatus.Cancelled;
        receiptPayment.Status = DocumentStatus.Cancelled;

        // Balances, statuses and the reversal are saved together. If someone else changed the data
        // at the same time, the save is refused with this message.
        return await ConcurrencySafeSave.SaveGuardedAsync(
            _db,
            "This dadon or the consignor's account was changed by someone else while it was being cancelled. Reload it and try again.",
            ct);
    }
}
