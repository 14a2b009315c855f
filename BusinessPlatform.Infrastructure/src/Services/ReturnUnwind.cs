using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Shared steps for cancelling a return: taking back out of stock what it moved, the entries for the cost
/// difference that leaves, the date the reversal is posted on and the note it carries.
/// </summary>
internal static class ReturnUnwind
{
    public const int ReasonMax = 150;

    /// <summary>
    /// Reverses, lot by lot, the stock movements a document made, and returns the difference between the value those
    /// movements carried and the cost the reversal moved.
    ///
    /// With <paramref name="undoAtRestockCost"/>, the part of a restocked lot that is still held is taken off at the
    /// value it still holds; the rest is taken off at the inventory's own cost.
    /// </summary>
    public static async Task<Result<decimal>> StockAsync(
        AppDbContext db, IInventoryService inventory, AllocationTargetType type, Guid documentId,
        DateOnly on, StockMovementType outType, StockMovementType inType, CancellationToken ct,
        bool undoAtRestockCost = false)
    {
        var movements = await db.StockMovements.AsNoTracking()
            .Where(m => m.SourceDocumentType == type && m.SourceDocumentId == documentId)
            .GroupBy(m => new { m.ProductId, m.VariantId, m.WarehouseId, Lot = m.BatchNo, m.ReceivedOn })
            .Select(g => new
            {
                g.Key.ProductId, g.Key.VariantId, g.Key.WarehouseId, g.Key.Lot,
                g.Key.ReceivedOn,
                Expiry = g.Max(x => x.ExpiryDate),
                Qty = g.Sum(x => x.QtyBaseDelta),
                Value = g.Sum(x => x.QtyBaseDelta * x.UnitCost),
                OutQty = g.Sum(x => x.QtyBaseDelta < 0 ? -x.QtyBaseDelta : 0),
                OutValue = g.Sum(x => x.QtyBaseDelta < 0 ? -x.QtyBaseDelta * x.UnitCost : 0)
            })
            .ToListAsync(ct);

        decimal regained = 0m, totalCost = 0m;
        foreach (var l in movements)
        {
            // This is the signed value the document's movements carried. For example, a return
            // that put back 10 units at 5 adds 50. If taking those 10 units out again moves 48 of
            // cost, totalCost is -48 and the result is 2.
            regained += l.Value;
            // An empty lot name is passed on as no lot, the same as null.
            var batch = string.IsNullOrEmpty(l.Lot) ? null : l.Lot;
            // A net quantity within one millionth of zero counts as no movement, so that lot needs
            // no reversal.
            if (l.Qty > 0.000001m)
            {
                decimal held = 0m, heldValue = 0m;
                if (undoAtRestockCost && l.Value > 0m)
                {
                    (held, heldValue) = await HeldSinceAsync(db, type, documentId, l.ProductId, l.VariantId,
                        l.WarehouseId, batch, l.ReceivedOn, l.Qty, l.Value, ct);
                }
                // Rounding to six places keeps a held share that only differs from the lot's net
                // quantity in its last digits from leaving a tiny second piece. Without it, that
                // leftover would be costed at the inventory's own rate.
                held = Math.Round(held, 6, MidpointRounding.AwayFromZero);
                var pieces = new List<(decimal qty, decimal? cost)>();
                // The still-held piece is taken off at its held value, rounded to four places. The
                // null cost on the rest leaves the pricing to the inventory.
                if (held > 0.000001m) pieces.Add((held, Math.Round(heldValue, 4, MidpointRounding.AwayFromZero)));
                if (l.Qty - held > 0.000001m) pieces.Add((l.Qty - held, null));
                foreach (var (qty, cost) in pieces)
                {
                    var undone = await inventory.ApplyAsync(
                        l.ProductId, l.VariantId, l.WarehouseId, batch, outType, -qty, 0m,
                        type, documentId, null, on, ct, null, cost, l.ReceivedOn, null, true);
                    if (undone.IsFailure)
                    {
                        // Goods the return put back that are no longer there get a message naming the product.
                        if (undone.Error.Kind == ErrorKind.Validation
                            && undone.Error.Message.StartsWith("Insufficient stock", StringComparison.Ordinal))
                        {
                            // The lookup skips query filters but still keeps to the current
                            // business, only to name the product in the message.
                            var item = await db.Products.IgnoreQueryFilters().AsNoTracking()
                                .Where(p => p.Id == l.ProductId && p.BusinessId == db.CurrentBusinessId)
                                .Select(p => p.Name).FirstOrDefaultAsync(ct);
                            return Result.Failure<decimal>(Error.Conflict(
                                $"Some of the '{item}' this return put back on the shelf has since been " +
                                "sold or moved, so the return can't be cancelled. Enter a new sale for " +
                                "those goods instead."));
                        }
                        return Result.Failure<decimal>(undone.Error);
                    }
                    // The cost moved out by the reversal lowers the total. Stock put back below
                    // raises it.
                    totalCost -= Math.Abs(undone.Value.CostAmount);
                }
            }
            else if (l.Qty < -0.000001m)
            {
                // The stock goes back in at the average unit cost of what the document took out.
                // For example, 4 units out worth 20 in total come back at 5 each.
                var cost = l.OutQty > 0 ? l.OutValue / l.OutQty : 0m;
                var back = await inventory.ApplyAsync(
                    l.ProductId, l.VariantId, l.WarehouseId, batch, inType, -l.Qty, cost,
                    type, documentId, null, on, ct, l.Expiry, null, l.ReceivedOn, null, false);
                if (back.IsFailure) return Result.Failure<decimal>(back.Error);
                totalCost += Math.Abs(back.Value.CostAmount);
            }
        }
        // Rounded to four places, the same as the unit costs handed to the inventory.
        return Result.Success(Math.Round(totalCost + regained, 4));
    }

    /// <summary>
    /// How much of <paramref name="restocked"/>, and at what value, is still in the lot the document's movements
    /// left it in. Each later movement of another document that took from the lot scales both down by the share of
    /// the lot it left behind, unless that document also put stock back into the lot.
    /// </summary>
    private static async Task<(decimal qty, decimal value)> HeldSinceAsync(
        AppDbContext db, AllocationTargetType type, Guid documentId, Guid productId, Guid? variantId,
        Guid warehouseId, string batch, DateOnly receivedOn, decimal restocked, decimal value, CancellationToken ct)
    {
        // Stock without a lot is matched on the empty string. The received date only narrows the
        // match when a lot is named.
        var lot = batch ?? "";
        var away = db.StockMovements.AsNoTracking().Where(m =>
            m.ProductId == productId && m.VariantId == variantId && m.WarehouseId == warehouseId
            && (m.BatchNo ?? "") == lot && (lot == "" || m.ReceivedOn == receivedOn));
        // Only movements from this document's latest one onward can have drawn down what it
        // restocked. With none, nothing is held.
        var since = await away
            .Where(m => m.SourceDocumentType == type && m.SourceDocumentId == documentId)
            .MaxAsync(m => (DateTimeOffset?)m.CreatedAtUtc, ct);
        if (since is null) return (0m, 0m);
        var later = await away
            .Where(m => m.CreatedAtUtc >= since.Value
                        && !(m.SourceDocumentType == type && m.SourceDocumentId == documentId))
            .OrderBy(m => m.CreatedAtUtc)
            .Select(m => new
            {
                Delta = m.QtyBaseDelta, m.RunningQty, Kind = m.MovementType, Cost = m.UnitCost,
                m.SourceDocumentType, m.SourceDocumentId
            })
            .ToListAsync(ct);
        // A document that took from this lot and also put stock into it has not drawn the restock down.
        var issuers = later
            .Where(m => m.Delta < 0 && m.SourceDocumentId is not null)
            .Select(m => m.SourceDocumentId)
            .Distinct()
            .ToList();
        var after = await away
            .Where(m => m.QtyBaseDelta > 0 && issuers.Contains(m.SourceDocumentId))
            .Select(m => new { m.SourceDocumentType, m.SourceDocumentId })
            .Distinct()
            .ToListAsync(ct);
        var incoming = after.Select(x => (x.SourceDocumentType, x.SourceDocumentId)).ToHashSet();
        foreach (var m in later)
        {
            // Once nothing of the restock is left, later movements cannot change the result.
            if (restocked <= 0m) break;
            // A revaluation re-prices what is still held at its own unit cost rather than
            // scaling it.
            if (m.Kind == StockMovementType.Revaluation) { value = restocked * m.Cost; continue; }
            if (m.Delta >= 0 || incoming.Contains((m.SourceDocumentType, m.SourceDocumentId))) continue;
            // This is the lot's quantity before the movement. For example, a running quantity of 6
            // after taking 4 gives 10, so 0.6 of the restock is kept, and 10 units held become 6.
            var prior = m.RunningQty - m.Delta;
            var fraction = prior > 0 ? Math.Clamp(m.RunningQty / prior, 0m, 1m) : 0m;
            restocked *= fraction;
            value *= fraction;
        }
        return (Math.Max(0m, restocked), Math.Max(0m, value));
    }

    /// <summary>
    /// The entries that offset a return's cost difference: one side on the inventory account, the other on
    /// the second control account (inventory shrinkage unless another is given; no money moves). A difference
    /// too small to matter needs no entries.
    /// </summary>
    public static async Task<List<JournalLineInput>> VarianceLinesAsync(
        IJournalService journal, decimal variance, CancellationToken ct,
        ControlAccountType other = ControlAccountType.Shrinkage, string memo = "Cost difference on cancelled return")
    {
        var lines = new List<JournalLineInput>();
        // A difference of half a cent or less needs no entries.
        if (Math.Abs(variance) <= 0.005m) return lines;
        var inventoryAccount = await journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct);
        var otherAccount = await journal.ResolveControlAccountAsync(other, ct);
        // A positive difference debits inventory and credits the other account. A negative one swaps
        // the sides, using its absolute amount, so both lines always balance.
        lines.Add(variance > 0
            ? new JournalLineInput(inventoryAccount, variance, 0m, null, memo)
            : new JournalLineInput(inventoryAccount, 0m, -variance, null, memo));
        lines.Add(variance > 0
            ? new JournalLineInput(otherAccount, 0m, variance, null, memo)
            : new JournalLineInput(otherAccount, -variance, 0m, null, memo));
        return lines;
    }

    /// <summary>
    /// The date a reversal is posted on: today if the document's date has passed, otherwise the date the books lock
    /// allows for the document's date.
    /// </summary>
    public static async Task<DateOnly> DateAsync(
        AppDbContext db, Guid businessId, DateOnly documentDate, CancellationToken ct)
    {
        var today = (await BusinessClock.TodayAsync(db, ct)).Item1;
        // A document dated before today is reversed on today's date. Otherwise the books lock
        // decides the date.
        if (documentDate < today) return today;
        return await BooksLock.ReversalDateAsync(db, businessId, documentDate, today, ct);
    }

    /// <summary>The cancellation note, with the reason if one was given, ahead of any existing note.</summary>
    public static string Note(string existing, string reason)
    {
        // The reason is trimmed. A blank reason gives just "Cancelled".
        var note = "Cancelled" + (string.IsNullOrWhiteSpace(reason) ? "" : ": " + reason.Trim());
        // The new note goes first and is joined to any existing note by a middle dot.
        return String.IsNullOrWhiteSpace(existing) ? note : note + " · " + existing;
    }
}
