using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    /// <summary>
    /// Refuses an in-place correction of a bill that sells goods held for others; such a bill
    /// is cancelled and billed again instead.
    /// </summary>
    public async Task<Error?> CorrectSalesInvoiceAsync(Guid invoiceId, CorrectSalesInvoice input, CancellationToken ct = default)
    {
        // Goods that belong to a consignor must be cancelled, never corrected in place.
        var sellsOthersGoods = (input.Sale.Lines?.Any(l => l.ConsignmentLotId is not null) ?? false)
            || await _db.SalesInvoiceLines.AsNoTracking()
                .AnyAsync(l => l.SalesInvoiceId == invoiceId && l.ConsignmentLotId != null, ct);
        if (sellsOthersGoods)
            return Error.Conflict(
                "A bill that sells goods for others can't be corrected in place. Cancel it (its patti " +
                "must not be issued) and bill it again.");
        return null;
    }

    /// <summary>
    /// Undoes what a bill's consigned lines did when the bill is cancelled: the consignors and
    /// then the lots are locked in ID order, each lot gives back the quantity the bill sold, and
    /// the amount the bill owed each consignor is taken off their balance again — refused when a
    /// lot already has its patti or the consignor has already been paid more than would remain.
    /// </summary>
    private async Task<Result> ReleaseConsignmentLotsAsync(SalesInvoice inv, CancellationToken ct)
    {
        var consignedLines = inv.Lines.Where(l => l.ConsignmentLotId != null).ToList();
        // A bill with no consigned lines leaves lots and balances untouched.
        if (consignedLines.Count == 0) return Result.Success();

        // Duplicate lot IDs from several lines collapse to one, and sorting fixes the lock order.
        var lotIds = consignedLines.Select(l => l.ConsignmentLotId!.Value).Distinct().OrderBy(id => id).ToList();
        var ownerIds = await _db.ConsignmentLots.AsNoTracking()
            .Where(l => lotIds.Contains(l.Id))
            .Select(l => l.ConsignorPartyId).Distinct().OrderBy(id => id)
            .ToListAsync(ct);

        // Consignors are locked before lots, each set in ascending ID order, so concurrent
        // cancellations take locks in the same order and cannot deadlock each other.
        foreach (var ownerId in ownerIds)
            await UnitOfWork.LockDocumentAsync(_db, "party", ownerId, ct);
        foreach (var lotId in lotIds)
            await UnitOfWork.LockDocumentAsync(_db, "consignment-lot", lotId, ct);

        var lots = (await _db.ConsignmentLots.Include(l => l.Lines)
                .Where(l => lotIds.Contains(l.Id))
                .ToListAsync(ct))
            .ToDictionary(l => l.Id);

        // Every lot is checked before any quantity changes, so a settled lot refuses the whole
        // cancellation without leaving other lots half released.
        foreach (var lot in lots.Values)
        {
            if (lot.Status == ConsignmentLotStatus.Settled)
                return Result.Failure(Error.Conflict(
                    $"Lot {lot.Number} already has its patti. Cancel the patti first, then cancel this bill."));
        }

        foreach (var line in consignedLines)
        {
            var lotLine = lots[line.ConsignmentLotId!.Value].Lines.FirstOrDefault(ll => MatchesLine(ll, line));
            // The small tolerance lets quantities that differ only by rounding still match.
            // Returning more than the lot shows as sold is refused, so the lot is never driven
            // below what it really sold.
            if (lotLine is null || lotLine.QtySold + 0.0000005m < line.QtyBase)
                return Result.Failure(Error.Conflict(
                    "The lot no longer shows this much sold, so the bill can't be cancelled safely."));
            // The clamp keeps QtySold from going negative when the tolerance let a slightly larger
            // quantity through.
            lotLine.QtySold = Math.Max(0m, lotLine.QtySold - line.QtyBase);
        }

        var byConsignor = consignedLines
            .GroupBy(l => lots[l.ConsignmentLotId!.Value].ConsignorPartyId)
            .OrderBy(g => g.Key);
        foreach (var group in byConsignor)
        {
            var owed = group.Sum(l => l.ConsignmentAmount);
            // A consignor whose lines total zero or less has nothing to take back and skips the
            // ledger check.
            if (owed <= 0m) continue;

            var payable = await ConsignmentLedger.PayableBalanceAsync(_db, group.Key, ct);
            // Half a paisa of tolerance absorbs rounding in stored money. Example: payable 999.997
            // against owed 1000 still passes, while payable 900 against owed 1000 is refused and
            // reports 100.
            if (payable - owed < -0.005m)
                return Result.Failure(Error.Conflict(
                    $"The consignor has already been paid {Tk(owed - Math.Max(0m, payable))} more than would be left after this bill is cancelled. Cancel that payment first."));

            var consignor = await _db.Parties.FirstAsync(p => p.Id == group.Key, ct);
            consignor.Balance += owed;
        }

        return Result.Success();
    }
}
