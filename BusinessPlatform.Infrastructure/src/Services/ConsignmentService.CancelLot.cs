using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Consignment — goods a broker holds FOR a farmer and sells on the farmer's
/// behalf. Operator-reported, the same model as Purchase -&gt; Sales: no
/// goods enter the system at receipt; the stock came in through the existing
/// transfer + production flow, which can allocate a run to a lot.
///
/// Money, per the brief: "Farmer's Money settled by Patti, not by links." So
/// the sales bill and the receipt and the cheque stay NEIGHBOURS, free to be
/// reversed without disturbing anything, and the patti is what settles what is
/// owed. No row may link back to consignment by design — so NOTHING in the five
/// existing services changes to accommodate it.
///
/// The patti's bill, advance legs and commission all go through THE SAME
/// FinancialPosting in the same transaction: one truth for the balance and the
/// day book, whether or not a brokerage ledger is linked.
/// </summary>
public sealed partial class ConsignmentService : IConsignmentService
{
    /// <summary>
    /// Returns a failed Result for every refusal and never throws for one; the lot is left
    /// unchanged unless every check passes.
    /// </summary>
    private async Task<Result> CancelLotCoreAsync(Guid id, CancellationToken ct)
    {
        // The SAME per-document lock the patti uses, taken FIRST — so a cancel
        // can never interleave with a settle on the same lot, and never
        // deadlocks against one (a fixed order).
        await UnitOfWork.LockDocumentAsync(db, "consignment-lot", id, ct);

        // The lines are loaded with the lot so the QtySold test below reads them without a second
        // round trip; the read happens after the lock, so it sees any settle that committed
        // before.
        var lot = await db.ConsignmentLots.Include(l => l.Lines).FirstOrDefaultAsync(l => l.Id == id, ct);
        if (lot is null) return Result.Failure(Error.NotFound("Lot not found."));
        // The branch check comes after the lookup because it needs the lot's BranchId; a missing
        // lot answers NotFound before any branch rule is applied.
        var branchError = await branch.GuardDocumentAsync(lot.BranchId, ct);
        if (branchError is not null) return Result.Failure(branchError.Value);

        // A cancelled lot is a tombstone; a patti'd lot is owned by its patti.
        if (lot.Status == ConsignmentLotStatus.Cancelled)
            return Result.Failure(Error.Conflict("This lot is already cancelled."));
        // A settled lot is refused here rather than by the sold-goods test, so the caller is told
        // to cancel the patti, not the bills.
        if (lot.Status == ConsignmentLotStatus.Settled)
            return Result.Failure(Error.Conflict("This lot has a patti. Cancel the patti first."));

        // Sold goods: cancel those bills first. (With a patti present this is
        // unreachable — qty_sold can only reach a line on a bill, so one exists.)
        var sold = lot.Lines.Any(l => l.QtySold > 0);
        // QtySold on the lot's lines is checked first; only when it shows nothing sold is a query
        // run for bill lines that still point at this lot on a bill that is not cancelled. A line
        // on a cancelled bill does not block the cancel.
        if (!sold && await db.SalesInvoiceLines.AnyAsync(l => l.ConsignmentLotId == id
                && db.SalesInvoices.Any(i => i.Id == l.SalesInvoiceId && i.Status != DocumentStatus.Cancelled), ct))
            sold = true;
        if (sold)
            return Result.Failure(Error.Conflict(
                "Goods were already sold from this lot. Cancel those bills first, "
                + "or settle the lot with its patti."));

        // Only the status changes; lines and bill links stay as they are, so the cancelled lot
        // remains as a record.
        lot.Status = ConsignmentLotStatus.Cancelled;
        return await ConcurrencySafeSave.SaveGuardedAsync(db,
            "This lot was changed by someone else while it was being cancelled. Reload it and try again.", ct);
    }
}
