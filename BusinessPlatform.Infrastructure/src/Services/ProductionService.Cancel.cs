/*
 * Cancels a production batch by undoing its stock and money effects. The batch is locked and
 * loaded, then checked for branch access, status and the change window. If any output has already
 * left the shelf, the cancel is refused before any stock changes. Outputs are removed at their
 * original arrival quantity and received-on date. Materials go back at the unit value they were
 * used at, and any other cost is refunded to its paying account with its journal entries reversed.
 * Every posting uses the reversal date, and the batch is then marked cancelled and saved.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Production / assembly: a batch's materials leave the shelf and its outputs arrive on it.</summary>
public sealed partial class ProductionService : IProductionService
{
    public async Task<Result<ProductionDto>> CancelAsync(Guid id, string? reason, CancellationToken ct)
    {
        await _db.LockDocumentAsync("production", id, ct);
        var x = await _db.ProductionBatches.Include(m => m.Lines).Include(m => m.Outputs)
            .FirstOrDefaultAsync(m => m.Id == id, ct);
        if (x is null) return Error.NotFound("Production batch not found.");
        // Each guard returns an error or null, and any error is passed back unchanged.
        if (await _branch.GuardDocumentAsync(x.BranchId, ct) is { } bad) return bad;
        if (x.Status == DocumentStatus.Cancelled) return Error.Conflict("This batch is already cancelled.");
        if (await ChangeWindow.CheckAsync(_db, x.Date, x.CreatedAtUtc, $"production batch {x.Number}", "cancelled", ct) is { } nag) return nag;
        _branch.PostingBranchId = x.BranchId;
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        // Every stock and journal reversal below is dated on this day, not on today.
        var reverseOn = await BooksLock.ReversalDateAsync(_db, x.BusinessId, x.Date, today, ct);
        var outputs = OutputsOf(x);
        // Stock out.
        foreach (var o in outputs)
        {
            // All outputs are checked before any are reversed, so a refusal leaves the stock
            // untouched.
            if (await LeftTheShelfAsync(x, o, ct))
                return Error.Conflict("Some of this batch has already been sold or moved, so it can't be cancelled. Record wastage or an adjustment instead.");
        }
        foreach (var o in outputs)
        {
            var landed = await _db.StockMovements.AsNoTracking()
                .Where(m => m.SourceDocumentId == x.Id && m.SourceLineId == o.LineId && m.MovementType == StockMovementType.ProductionMade)
                .Select(m => new { m.ReceivedOn, m.QtyBaseDelta })
                .FirstOrDefaultAsync(ct);   // the batch's own arrival, so the reversal takes its received-on date and quantity
            // The quantity is negated: an arrival of 10 posts -10. If no arrival movement is
            // found, the line's own quantity is used, so a Qty of 12 posts -12.
            var off = await _inventory.ApplyAsync(o.ProductId, o.VariantId, x.WarehouseId, o.BatchNo, StockMovementType.ProductionMadeUndone, -(landed?.QtyBaseDelta ?? o.Qty), 0m,
                null, x.Id, o.LineId, reverseOn, ct, receivedOn: landed?.ReceivedOn, undoReceiptValue: o.Value);
            // A conflict from the stock layer gets the same wording as the shelf check above.
            if (off.IsFailure) return off.Error.Kind == ErrorKind.Conflict ? Error.Conflict("Some of this batch has already been sold or moved, so it can't be cancelled. Record wastage or an adjustment instead.") : off.Error;
        }
        // Materials, priced where the batch put them in (a worked batch doesn't re-cost at today's prices when it's undone).
        foreach (var l in x.Lines)
        {
            // For example, Value 50 over QtyBase 20 gives 2.5 per unit. A QtyBase of 0 falls back
            // to UnitCost instead of dividing by zero.
            var unitValue = l.QtyBase > 0 ? l.Value / l.QtyBase : l.UnitCost;
            var back = await _inventory.ApplyAsync(l.ProductId, l.VariantId, x.WarehouseId, l.BatchNo!, StockMovementType.ProductionUsedUndone, l.QtyBase, unitValue, null, x.Id, l.Id, reverseOn, ct, expiry: l.ExpiryDate, receivedOn: l.ReceivedOn);
            if (back.IsFailure) return back.Error;
        }
        // The other cost paid for the batch goes back to the account it was paid from, and its journal entries are reversed.
        if (x.OtherCost > 0)
        {
            FinancialAccount? pay = null;
            if (x.OtherCostAccountId is { } accId)
                pay = await _db.FinancialAccounts.FirstOrDefaultAsync(a => a.Id == accId, ct);
            // With no account id, or no matching account, no balance changes, but the journal is
            // still reversed.
            if (pay is not null) pay.CurrentBalance += x.OtherCost;
            var rv = await _journal.ReverseBySourceIdAsync(x.Id, "Production ", reverseOn, $"Cancelled {x.Number}", ct);
            if (rv.IsFailure) return rv.Error;
        }
        x.Status = DocumentStatus.Cancelled;
        // A blank or whitespace-only reason is stored as null, and any other reason is trimmed.
        x.CancelNote = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException) { return Error.Conflict("This batch changed while it was being cancelled. Reload it and check."); }
        return Result.Success(await ToDtoAsync(x, ct));
    }
}
