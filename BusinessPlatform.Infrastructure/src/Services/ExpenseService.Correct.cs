using System.Linq.Expressions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Correcting a cashbook entry: the wrong entry is cancelled and a corrected
/// one is recorded in its place.
///
/// <c>CashbookEntry.ReplacesEntryId</c> links the two: "this entry replaced
/// entry 45" is not a fact recoverable from anything else on the page once
/// the old one is cancelled.
/// </summary>
public sealed partial class ExpenseService
{
    /// <summary>
    /// Swaps a wrong cashbook entry for a corrected one.
    ///
    /// <list type="bullet">
    /// <item><description>The entry is locked before it is read: a second
    /// correction can then never REPLACE-link to the same original.</description></item>
    /// <item><description>A day whose books are sealed is refused; the
    /// corrected row is moved off a sealed date onto the date the books
    /// allow.</description></item>
    /// </list>
    /// </summary>
    private async Task<Result<CashbookEntryDto>> CorrectCoreAsync(
        Guid id, CorrectCashbookEntry input, CancellationToken ct)
    {
        var fresh = input?.Entry;
        if (fresh is null) return Error.Validation("Send the corrected entry.");
        // The reference is needed for the replay lookup below, which keeps a retried request from
        // recording a second entry.
        if (fresh.ClientRef is not { } correction)
            return Error.Validation(
                "A correction needs its own reference, so a retry can never record the money twice.");
        // Owner top-ups are refused here; the message asks for them to be added from Capital
        // first.
        if (fresh.OwnerTopUp is not null)
            return Error.Validation(
                "সংশোধনের সময়ে মালিকের টাকা যোগ করা যাবে না — আগে Capital-এ গিয়ে যোগ করুন। " +
                "Owner's money can't be added while correcting; add it from Capital first.");
        if (input!.Reason is { Length: > ReasonMax })
            return Error.Validation($"Keep the reason under {ReasonMax} characters.");

        // The lock is taken before the original is read, so two concurrent corrections of the same
        // entry queue here, and the second one then reads the entry as cancelled or finds its own
        // replay.
        await UnitOfWork.LockDocumentAsync(_db, "cashbook", id, ct);

        var original = await _db.CashbookEntries.AsNoTracking()
            .Where(e => e.Id == id)
            .Select(e => new
            {
                e.Number, e.Kind, e.Status, e.Date, e.CreatedAtUtc, e.BranchId,
                e.ReplacedByEntryId, e.BusinessId, e.FinancialAccountId,
            })
            .FirstOrDefaultAsync(ct);
        if (original is null) return Error.NotFound("Entry not found.");
        var kindWord = original.Kind == CashbookKind.Expense ? "expense" : "income";

        // The kind is still scoped by the PLAN.
        if (!(await ScopeKindAsync(original.Kind, ct)).Allowed)
            return Error.Forbidden(KindNotOnPlan(original.Kind));

        // The branch scope is checked against the ORIGINAL entry.
        if (await _branch.GuardDocumentAsync(original.BranchId, ct) is { } touch)
            return touch;

        // Replay is checked before the cancelled-status test, because a retried correction finds
        // its original already cancelled and must still get its recorded row back instead of a
        // conflict.
        var replay = await _db.CashbookEntries.AsNoTracking()
            .Where(e => e.ClientRef == correction)
            .Select(e => new { e.Id, e.ReplacesEntryId })
            .FirstOrDefaultAsync(ct);
        if (replay is not null)
        {
            // The identical correction, retried (a flaky network on this
            // path is exactly when people hit the button twice): serve the
            // row it already recorded, and let the page carry on.
            return replay.ReplacesEntryId == id
                ? await EntryDtoAsync(replay.Id, ct)
                : Error.Conflict(
                    "That reference already belongs to another entry. Reload and try again.");
        }

        if (original.Status == DocumentStatus.Cancelled)
        {
            // A cancelled entry that carries a replacement link was corrected before, so the
            // caller is pointed at that entry's number.
            return original.ReplacedByEntryId is { } replacedBy
                ? Error.Conflict(
                    $"This {kindWord} was already corrected as " +
                    $"{await NumberAsync(replacedBy, ct)}. Open that one instead.")
                : Error.Conflict($"This {kindWord} is cancelled, so there is nothing to correct.");
        }
        // The kind cannot change through a correction; the old entry has to be cancelled and a new
        // one recorded instead.
        if (fresh.Kind != original.Kind)
            return Error.Validation(
                $"A correction can't turn an {kindWord} into " +
                $"{(original.Kind == CashbookKind.Expense ? "an income" : "an expense")}. " +
                "Cancel it and record a new one.");

        // Against the ORIGINAL's day, not the fresh row's: the operator is
        // correcting THAT day's entry, and typing a quiet date for the new
        // row must not be a way around its books' lock.
        if (await ChangeWindow.CheckAsync(
                _db, original.Date, original.CreatedAtUtc,
                $"{kindWord} {original.Number}", "corrected", ct) is { } sealedDay)
            return sealedDay;

        // A blank reason counts as no reason, so the cancel record says only "corrected".
        var note = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();

        // IsReplay is cleared, and a missing branch falls back to the original's branch, so the
        // replacement stays in the branch scope that was checked above.
        fresh = fresh with { IsReplay = false, BranchId = fresh.BranchId ?? original.BranchId };

        // Correcting an OLD entry must not stamp the replacement onto a sealed
        // book. The block happens before the new row exists and before either
        // row's reversing effect is written.
        var bookDate = (await BusinessClock.TodayAsync(_db, ct)).Date;
        var seal = await BooksLock.CancelDateAsync(
            _db, original.BusinessId, original.FinancialAccountId,
            original.Date, original.CreatedAtUtc, bookDate, ct);
        // The sealed-books lookup hands back the date the corrected row may carry; when it differs
        // from the original's day, the replacement is moved onto that date.
        if (seal != original.Date)
            fresh = fresh with { Date = seal };

        // Cancel FIRST, so the original and its replacement are never both
        // active at once.
        var undone = await CancelCoreAsync(id,
            reason: note is null ? "corrected" : $"corrected, {note}", ct);
        // If the cancel fails, the method returns before any replacement row exists.
        if (undone.IsFailure) return undone.Error;

        var made = await CreateCoreAsync(fresh, ct);
        if (made.IsFailure) return made.Error;

        // Only a freshly recorded, active row under this reference is linked:
        // anything else handed back is reported, not relinked.
        var newId = made.Value.Id;
        // An id equal to the original, or a row that lacks this reference or is already cancelled,
        // means CreateCoreAsync returned something other than a new active entry, so nothing is
        // linked to it.
        if (newId == id || !await _db.CashbookEntries.AsNoTracking().AnyAsync(e =>
                e.Id == newId && e.ClientRef == correction && e.Status != DocumentStatus.Cancelled, ct))
            return Error.Conflict(
                $"The corrected {kindWord} could not be recorded, so nothing was changed. " +
                "Reload and try again.");

        // "This entry REPLACED that one", recorded on each row; the new row
        // keeps the original's record time.
        var replacement = await _db.CashbookEntries.FirstAsync(e => e.Id == newId, ct);
        var replaced = await _db.CashbookEntries.FirstAsync(e => e.Id == id, ct);
        replacement.ReplacesEntryId = id;
        replaced.ReplacedByEntryId = newId;
        // The replacement keeps the original's record time, while CorrectedAtUtc holds the moment
        // of this correction.
        replacement.CreatedAtUtc = original.CreatedAtUtc;
        replacement.CorrectedAtUtc = DateTimeOffset.UtcNow;

        // The two link fields are written in this one guarded save; a concurrent change to either
        // row fails the save with this message.
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            $"This {kindWord} was changed by someone else while it was being corrected, " +
            "so nothing was recorded. Reload it and try again.", ct);
        if (saved.IsFailure) return saved.Error;
        return await EntryDtoAsync(newId, ct);
    }
}
