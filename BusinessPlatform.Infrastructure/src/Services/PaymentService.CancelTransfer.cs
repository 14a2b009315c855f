/*
 * Cancels a money transfer that is stored as two payment rows, an outgoing leg and an incoming
 * leg. It finds the other leg and checks that both branches and both cash drawers allow the
 * change. It then puts the money back on the two accounts, reverses each leg's journal entry and
 * marks both legs cancelled. Cheques cleared through either leg go back to pending, and one
 * guarded save at the end writes all of it.
 */
using System.Security.Cryptography;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Entities;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Email;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Storage;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Money that changes hands.
/// </summary>
public sealed partial class PaymentService : IPaymentService
{
    public async Task<Result> CancelTransferAsync(Payment leg, CancelDocument input, CancellationToken ct)
    {
        // The matching legs are loaded first, then PickTwin chooses one of them using this leg's
        // creation time.
        var candidates = await TwinCandidates(leg).ToListAsync(ct);
        var twin = PickTwin(candidates, leg.CreatedAtUtc);
        if (twin is null)
        {
            return Result.Failure(Error.Conflict("The other half of this transfer could not be found, so it can't be cancelled safely."));
        }

        if (twin.Status == DocumentStatus.Cancelled)
        {
            return Result.Failure(Error.Conflict("This transfer is already cancelled."));
        }

        // A transfer is one document in two places, so the other half's branch has to allow
        // the cancellation too.
        var guard = await _branch.GuardDocumentAsync(twin.BranchId, ct);
        if (guard is not null)
        {
            return Result.Failure(guard.Value);
        }

        // The leg passed in can be either half, so each role is taken from the leg when its
        // direction matches and from the twin otherwise.
        var outLeg = leg.Direction == PaymentDirection.Out ? leg : twin;
        var inLeg = leg.Direction == PaymentDirection.In ? leg : twin;

        var from = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == outLeg.FinancialAccountId, ct);
        var to = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == inLeg.FinancialAccountId, ct);
        if (from is null || to is null)
        {
            return Result.Failure(Error.Validation("An account this transfer used no longer exists."));
        }

        var fromDrawer = await _branch.GuardDrawerAsync(from.Id, ct);
        if (fromDrawer is not null)
        {
            return Result.Failure(fromDrawer.Value);
        }

        var toDrawer = await _branch.GuardDrawerAsync(to.Id, ct);
        if (toDrawer is not null)
        {
            return Result.Failure(toDrawer.Value);
        }

        // Cash, card and bank accounts must still hold the incoming amount before it is taken back
        // out. The 0.005 margin allows for rounding, so a balance of 99.996 still lets a transfer
        // of 100 through.
        var willBe = to.Type is FinancialAccountType.Cash or FinancialAccountType.Card or FinancialAccountType.Bank;
        if (willBe && inLeg.Amount > to.CurrentBalance + 0.005m)
        {
            return Result.Failure(Error.Validation(
                $"{to.Name} only holds {to.CurrentBalance:0.##}, less than this transfer of {inLeg.Amount:0.##}. " +
                "Move money back into it first."));
        }

        // The sending account gets its money back and the receiving account loses it.
        from.CurrentBalance += outLeg.Amount;
        to.CurrentBalance -= inLeg.Amount;

        if (outLeg.DeferredReleased > 0m)
        {
            // The lock is taken before deferred commission released by the outgoing leg is added
            // back to the sending account.
            await UnitOfWork.LockDocumentAsync(_db, "agent-float", from.Id, ct);
            from.DeferredCommission += outLeg.DeferredReleased;
        }

        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        var reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();
        var note = "Cancelled" + (reason is null ? "" : ": " + reason);

        // Both legs go through the same steps, outgoing leg first.
        foreach (var half in new[] { outLeg, inLeg })
        {
            // Each leg is its own row with its own date, so each reverses its own entry.
            var moved = await BooksLock.CancelDateAsync(
                _db, half.BusinessId, half.FinancialAccountId, half.Date, half.CreatedAtUtc, today, ct);
            // The posting branch is set on the shared branch service before each reversal, so each
            // leg's reversal is booked to that leg's own branch.
            _branch.PostingBranchId = half.BranchId;
            var reversed = await _journal.ReverseUntaggedAsync(
                half.Reference + " " + half.Number, half.Date, moved,
                Clip($"Cancelled transfer {outLeg.Number}/{inLeg.Number}" + (reason is null ? "" : " — " + reason)), ct);
            // A failed reversal returns before the save, so this call writes nothing to the
            // database.
            if (reversed.IsFailure)
            {
                return reversed;
            }

            half.Status = DocumentStatus.Cancelled;
            // The cancel note goes in front of any existing note, so "rent" becomes "Cancelled:
            // typo · rent".
            half.Note = Clip(string.IsNullOrWhiteSpace(half.Note) ? note : note + " · " + half.Note);
        }

        // Cheques this transfer cleared go back to open.
        var clearedCheques = await _db.Payments
            .Where(c => c.ChequeStatus == ChequeStatus.Cleared
                && (c.ChequeClearOutPaymentId == outLeg.Id || c.ChequeClearInPaymentId == inLeg.Id))
            .ToListAsync(ct);
        // Each cheque cleared through either leg goes back to pending, and its settle date and
        // both clearing links are removed.
        foreach (var cheque in clearedCheques)
        {
            cheque.ChequeStatus = ChequeStatus.Pending;
            cheque.ChequeSettledOn = null;
            cheque.ChequeClearOutPaymentId = null;
            cheque.ChequeClearInPaymentId = null;
        }

        // The balance, journal, status and cheque changes are all saved here in one save. If
        // someone else changed the data in the meantime, this message is returned instead.
        return await ConcurrencySafeSave.SaveGuardedAsync(
            _db,
            "This transfer was changed by someone else while it was being cancelled, so nothing was recorded. Reload it and try again.",
            ct);
    }
}
