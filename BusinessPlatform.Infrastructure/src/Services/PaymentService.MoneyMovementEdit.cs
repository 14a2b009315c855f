using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    /// <summary>The edit model for a plain money movement: an add/reduce adjust or one leg of a straight move.
    /// Null when the row is cancelled, belongs to a party, document or cheque, is already counted or cleared,
    /// or its twin cannot be found.</summary>
    private async Task<MoneyMovementEdit?> GetMoneyMovementEditAsync(Payment p, CancellationToken ct)
    {
        if (p.Status == DocumentStatus.Cancelled || p.PartyId is not null || p.OriginDocumentId is not null || p.ChequeNo is not null)
            return null;
        // An add/reduce row that a cash count points to as its adjustment is owned by that count,
        // so it is not offered for editing.
        if (IsAdjustRef(p.Reference) && await _db.CashCounts.AnyAsync(c => c.AdjustmentPaymentId == p.Id, ct))
            return null;

        var (today, _) = await BusinessClock.TodayAsync(_db, ct);

        if (IsAdjustRef(p.Reference))
        {
            // Any adjust reference other than the reduce one is treated as an add.
            var kind = p.Reference == ReduceMoneyRef ? "reduce" : "add";
            var adjustMoved = await BooksLock.MovedCancelDatesAsync(_db, _db.CurrentBusinessId,
                [(p.FinancialAccountId, p.Date, p.CreatedAtUtc)], today, ct);
            return new MoneyMovementEdit(kind, p.FinancialAccountId, null, p.Note, adjustMoved[0]);
        }

        if (!IsTransferRef(p.Reference)) return null;

        // Candidates are loaded untracked and PickTwin chooses by creation time; a cancelled twin
        // makes the whole transfer non-editable.
        var candidates = await TwinCandidates(p).AsNoTracking().ToListAsync(ct);
        var twin = PickTwin(candidates, p.CreatedAtUtc);
        if (twin is null || twin.Status == DocumentStatus.Cancelled) return null;

        // A leg already used to clear a cheque is no longer a plain move.
        if (await _db.Payments.AnyAsync(c =>
                c.ChequeClearOutPaymentId == p.Id
                || c.ChequeClearInPaymentId == p.Id
                || c.ChequeClearOutPaymentId == twin.Id
                || c.ChequeClearInPaymentId == twin.Id, ct))
            return null;

        // The Payment leg is the source account and the other leg the destination, whichever leg
        // the edit was opened from.
        var (from, to) = p.Direction == PaymentDirection.Out
            ? (p.FinancialAccountId, twin.FinancialAccountId)
            : (twin.FinancialAccountId, p.FinancialAccountId);

        var names = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.Id == from || a.Id == to)
            .Select(a => new { a.Id, a.Name })
            .ToDictionaryAsync(a => a.Id, a => a.Name, ct);

        // A missing account name yields just "Transfer to " or "Transfer from " with nothing after
        // it.
        var counter = p.Direction == PaymentDirection.Out
            ? "Transfer to " + names.GetValueOrDefault(to)
            : "Transfer from " + names.GetValueOrDefault(from);

        var moved = await BooksLock.MovedCancelDatesAsync(_db, _db.CurrentBusinessId,
            [(p.FinancialAccountId, p.Date, p.CreatedAtUtc), (twin.FinancialAccountId, twin.Date, twin.CreatedAtUtc)], today, ct);
        // Takes the latest moved date of the two legs, so an edit keeps both accounts past their
        // locked dates; null when neither leg has one, since Max over nullable dates skips nulls.
        var floor = moved.Where(d => d.HasValue).Max();

        return new MoneyMovementEdit("transfer", from, to, TransferRemarks(p.Note, counter), floor);
    }
}
