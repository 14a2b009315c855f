using System.Globalization;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>The single rail by which stock moves. Every movement is applied
/// together with an append-only ledger row, and weighted-average cost is
/// recomputed on receipt.</summary>
public sealed class InventoryService(AppDbContext db, ITenantContext tenant, IJournalService journal) : IInventoryService
{
    /// <summary>The posting time a client-supplied date maps to — noon UTC so the
    /// row's civil day can't shift with a timezone offset.</summary>
    private static DateTimeOffset OccurredAt(DateOnly date) =>
        date == default ? DateTimeOffset.UtcNow : new(date.ToDateTime(new TimeOnly(12, 0)), TimeSpan.Zero);

    /// <summary>Stock loss up to this many base units against a known balance is
    /// unit-conversion noise (e.g. 6 units − 2 boxes × 3), and snaps to an exact
    /// zero write-off.</summary>
    public const decimal SnapTolerance = 0.0001m;

    public async Task<Result<StockApplyResult>> ApplyAsync(
        Guid productId, Guid? variantId, Guid warehouseId, string? batchNo,
        StockMovementType type, decimal qtyBaseDelta, decimal unitCostForReceipt,
        AllocationTargetType? sourceType, Guid? sourceId, Guid? sourceLineId,
        DateOnly date, CancellationToken ct,
        DateOnly? expiry = null,
        decimal? undoReceiptValue = null,
        DateOnly? receivedOn = null,
        decimal? allowNegativeAtCost = null,
        bool netShortfall = true)
    {
        // Rounding to six places before the zero check means a delta smaller than half a millionth
        // rounds to zero and is refused, not written as an empty ledger row.
        qtyBaseDelta = Math.Round(qtyBaseDelta, 6, MidpointRounding.AwayFromZero);
        if (qtyBaseDelta == 0)
            return Result.Failure<StockApplyResult>(Error.Validation("Stock movement quantity cannot be zero."));

        // No debit/credit receipt exists for a negative cost.
        if (qtyBaseDelta > 0 && unitCostForReceipt < 0)
            return Result.Failure<StockApplyResult>(Error.Validation(
                "A stock receipt can't have a negative cost."));

        // No movement lands on a closed day.
        if (await BooksLock.CheckAsync(db, tenant.BusinessId, date, ct) is { } locked)
            return Result.Failure<StockApplyResult>(locked);

        var batch = batchNo ?? string.Empty;
        var tenantId = tenant.BusinessId;
        // The movement's date, or today when the date is unset.
        var movementDay = date == default ? DateOnly.FromDateTime(DateTime.UtcNow) : date;

        StockBalance? existing;
        DateOnly lotDay;
        if (batch.Length == 0)
        {
            // Unbatched stock at a warehouse is ONE layer, whatever day it arrived.
            existing = await FindLayerAsync(productId, variantId, warehouseId, batch, receivedOn: null, ct);
            // The layer keeps its first arrival day; a brand-new unbatched layer takes the
            // movement's date, or today when the date is unset.
            lotDay = existing?.ReceivedOn
                     ?? movementDay;
        }
        else if (receivedOn.HasValue || qtyBaseDelta > 0)
        {
            // A receipt, or an issue keyed to one lot, names the day of its layer.
            lotDay = receivedOn ?? movementDay;
            // Lots of one batch are told apart by arrival day, so a receipt on a new day opens a
            // new layer rather than adding to an older one.
            existing = await FindLayerAsync(productId, variantId, warehouseId, batch, lotDay, ct);
        }
        else
        {
            // An issue by batch number alone: two lots of the same batch that both
            // still hold stock are indistinguishable, so the caller must choose.
            var candidates = (await LayersAsync(productId, variantId, warehouseId, ct))
                .Where(l => l.BatchNo == batch)
                .ToList();
            // With several lots of this batch tracked, only lots still holding stock count; none
            // or more than one is ambiguous and fails.
            if (candidates.Count > 1)
            {
                var onHand = candidates.Where(l => l.QtyBase > 0).ToList();
                if (onHand.Count != 1)
                    return Result.Failure<StockApplyResult>(Error.Validation(
                        $"লট {batch} একাধিকবার এসেছে — কোনটি, তা বেছে নিন। " +
                        $"Lot {batch} arrived more than once — choose which one."));
                candidates = onHand;
            }
            // With no lot of this batch, the issue goes on to open a layer and the shortfall check
            // below refuses it.
            existing = candidates.FirstOrDefault();
            // A lot that is not found yet takes the movement date as its arrival day.
            lotDay = existing?.ReceivedOn ?? date;
        }

        // A service keeps no stock, so a receipt can't open a layer for it.
        var isService = existing is null && qtyBaseDelta > 0
                        && await db.Products.AsNoTracking()
                            .AnyAsync(p => p.Id == productId && p.IsService, ct);
        // The service check runs only when a receipt would create a layer, so an existing layer of
        // the product is still moved as usual.
        if (isService)
            return Result.Failure<StockApplyResult>(Error.Validation(
                "A service keeps no stock, so it can't be received or adjusted."));

        // An expiry given by the caller wins; otherwise the layer keeps the one it already
        // carries.
        var expiryAfter = expiry ?? existing?.ExpiryDate;
        if (expiryAfter is null && batch.Length > 0 && qtyBaseDelta > 0)
        {
            // A batch received without an expiry takes the one the same lot
            // already carries elsewhere.
            expiryAfter = await db.StockBalances
                .Where(s => s.ProductId == productId && s.VariantId == variantId
                            && s.BatchNo == batch && s.ReceivedOn == lotDay && s.ExpiryDate != null)
                .Select(s => s.ExpiryDate)
                .FirstOrDefaultAsync(ct);
        }

        var opening = existing?.QtyBase ?? 0;
        var avgBefore = existing?.MovingAvgCost ?? 0;
        // A layer at zero or below counts as empty, which lets a receipt reset its arrival day and
        // expiry further down.
        var wasEmpty = opening <= 0;

        // An unbatched layer that had run dry starts afresh on a purchase or an
        // opening: the expiry of the stock that is gone no longer applies.
        var clearExpiry = wasEmpty && expiry is null && batch.Length == 0
                          && existing?.ExpiryDate is not null
                          && type is StockMovementType.Purchase or StockMovementType.OpeningStock;
        // Without this, the expiry of stock that has already gone would block sales of the fresh
        // stock.
        if (clearExpiry)
            expiryAfter = null;

        decimal avgAfter, lotCost;

        if (qtyBaseDelta > 0)
        {
            var balanceAfter = opening + qtyBaseDelta;

            // Negative on-hand means sales outran stock and that shortfall was
            // taken out at the running average. The covered part's difference
            // to the receipt cost is queued as a settlement for the books.
            if (opening < 0)
            {
                // The shortfall went out at the average rounded to six places, so the settlement
                // uses the same rounded figure.
                var movingAvg = Math.Round(existing?.MovingAvgCost ?? 0, 6, MidpointRounding.AwayFromZero);
                // Only the part of the receipt that fills the hole is settled. Example: opening −4
                // at 10, receipt 6 at 12: min(6, 4) × (12 − 10) = 8 debits COGS.
                var shortCost = Math.Round(Math.Min(qtyBaseDelta, -opening) * (unitCostForReceipt - movingAvg), 4, MidpointRounding.AwayFromZero);
                // The settled units are booked at the receipt cost, so any stock left over carries
                // that cost; when the receipt only shrinks the hole, the old average remains.
                avgAfter = balanceAfter > 0 ? unitCostForReceipt : movingAvg;
                await RecordSettlementAsync(movementDay, shortCost, sourceId, sourceType, ct);
            }
            else if (balanceAfter > 0)
            {
                // Weighted average example: 10 at 5 plus 30 at 7 gives 260 / 40 = 6.5.
                var total = opening * avgBefore + qtyBaseDelta * unitCostForReceipt;
                avgAfter = total / balanceAfter;
            }
            else
            {
                // A zero opening plus a positive delta always gives a positive balance, so this
                // branch guards only the arithmetic.
                avgAfter = unitCostForReceipt;
            }

            // A receipt's ledger row and result are valued at the receipt cost, not at the new
            // average.
            lotCost = unitCostForReceipt;
            opening = balanceAfter;
        }
        else
        {
            // Only sales and consumption are refused when the lot is expired, and only when its
            // expiry is before the movement date; write-offs and transfers still go through.
            // Shortfall issues are exempt.
            if (allowNegativeAtCost is null && type is StockMovementType.Sale or StockMovementType.ProductionUsed
                                             && expiryAfter is { } expiredAt
                                             && expiredAt < movementDay)
            {
                // The product name is fetched only to build the message, so a successful path does
                // not pay for that query.
                var importPrm = await db.Products
                    .AsNoTracking()
                    .Where(p => p.Id == productId)
                    .Select(p => p.Name)
                    .FirstOrDefaultAsync(ct);
                var lotSuffix = batch.Length > 0 ? $" ({batch})" : "";
                return Result.Failure<StockApplyResult>(Error.Conflict(
                    $"'{importPrm}'{lotSuffix}-এর মেয়াদ {expiredAt:dd/MM/yyyy} তারিখে শেষ — " +
                    $"মেয়াদোত্তীর্ণ পণ্য বিক্রি বা ব্যবহার করা যাবে না। " +
                    $"স্টক সমন্বয়ে 'মেয়াদোত্তীর্ণ' হিসেবে বাদ দিন। " +
                    $"'{importPrm}'{lotSuffix} expired on {expiredAt:dd MMM yyyy} " +
                    $"— expired stock can't be sold or used. Write it off as Expired."));
            }

            decimal costBefore;

            if (allowNegativeAtCost is { } fallbackCost)
            {
                // The issue may drive the layer negative; it runs at the layer's
                // average, or at the given cost when the layer has none.
                var atCost = avgBefore > 0 ? avgBefore : Math.Max(0, fallbackCost);
                var replayAfter = opening + qtyBaseDelta;
                // The running average is recomputed over a balance that may cross zero; a balance
                // of exactly zero keeps the old average to avoid dividing by zero.
                var replayAvg = replayAfter != 0
                    ? (opening * avgBefore + qtyBaseDelta * atCost) / replayAfter
                    : avgBefore;
                avgAfter = replayAvg;
                costBefore = atCost;
                opening = replayAfter;
            }
            else
            {
                // Unit-conversion noise snaps to an exact zero; a genuine shortfall
                // fails loudly rather than silently driving on-hand negative.
                if (opening > 0
                    && Math.Abs(opening + qtyBaseDelta) <= SnapTolerance)
                {
                    // Example: on-hand 6, issue of 5.99995: the gap is within tolerance, so
                    // exactly 6 is issued and the layer lands on zero.
                    qtyBaseDelta = -opening;
                }
                // The small margin lets rounding dust pass while a real overdraw fails.
                if (opening + qtyBaseDelta < -0.000001m)
                {
                    var balName = await db.Products.AsNoTracking()
                        .Where(p => p.Id == productId).Select(p => p.Name)
                        .FirstOrDefaultAsync(ct);
                    return Result.Failure<StockApplyResult>(Error.Conflict(
                        $"Insufficient stock: on-hand {Qty(opening)}, requested {Qty(-qtyBaseDelta)}" +
                        (balName is null ? "." : $" — '{balName}'.")));
                }
                // A plain issue goes out at the layer's average, so the average itself does not
                // change.
                costBefore = avgAfter = avgBefore;
                // Undoing a receipt takes out the value it brought in, as long as
                // stock remains and the layer's value covers it.
                if (undoReceiptValue is { } backOut && backOut >= 0)
                {
                    var after = opening + qtyBaseDelta;
                    // The back-out applies only if stock remains and the layer's value can absorb
                    // it; otherwise the issue falls back to the average.
                    if (after > 0 && (opening * avgBefore) - backOut >= 0)
                    {
                        // Example: 10 at 4 (value 40), undoing 5 units that brought in 25: issued
                        // at 5 each, leaving 5 at (40 − 25) / 5 = 3.
                        costBefore = backOut / -qtyBaseDelta;
                        avgAfter = (opening * avgBefore - backOut) / after;
                    }
                }
                opening += qtyBaseDelta;
            }

            lotCost = costBefore;
        }

        if (existing is null)
        {
            // A layer created by an issue starts negative; only shortfall issues can reach this
            // point with a negative balance.
            existing = new StockBalance
            {
                BusinessId = tenantId,
                ProductId = productId,
                VariantId = variantId,
                WarehouseId = warehouseId,
                BatchNo = batch,
                ReceivedOn = lotDay,
                ExpiryDate = expiryAfter,
                QtyBase = opening,
                MovingAvgCost = avgAfter,
            };
            db.StockBalances.Add(existing);
        }
        else
        {
            existing.QtyBase = opening;
            existing.MovingAvgCost = avgAfter;
            // A refilled unbatched layer takes the receipt's day as its arrival day, because the
            // stock from the earlier day has all gone.
            if (batch.Length == 0 && qtyBaseDelta > 0 && wasEmpty && date != default)
                existing.ReceivedOn = date;
            // An expiry replaces an existing one only when an empty layer is refilled; a top-up of
            // a live lot keeps the expiry it has.
            if (clearExpiry)
                existing.ExpiryDate = null;
            else if (expiryAfter is { } expiryNow
                     && (!existing.ExpiryDate.HasValue || (qtyBaseDelta > 0 && wasEmpty)))
                existing.ExpiryDate = expiryNow;
        }

        // The running value is the layer's quantity times its new average, so the row states the
        // layer as it stands after the movement.
        db.StockMovements.Add(new StockMovement
        {
            BusinessId = tenantId,
            ProductId = productId,
            VariantId = variantId,
            WarehouseId = warehouseId,
            BatchNo = batch,
            ReceivedOn = existing.ReceivedOn,
            ExpiryDate = expiryAfter,
            MovementType = type,
            QtyBaseDelta = qtyBaseDelta,
            UnitCost = lotCost,
            RunningQty = opening,
            RunningValue = opening * avgAfter,
            OccurredAtUtc = OccurredAt(date),
            SourceDocumentType = sourceType,
            SourceDocumentId = sourceId,
            SourceLineId = sourceLineId,
        });

        // A batched arrival may cover stock that unbatched sales already took
        // below zero: that part moves over to the unbatched layer.
        if (netShortfall && qtyBaseDelta > 0 && batch.Length > 0
            && type is StockMovementType.Purchase or StockMovementType.OpeningStock
                or StockMovementType.TransferIn or StockMovementType.SaleReturn)
        {
            // The nested moves pass netShortfall false, so they never start another round of
            // netting.
            var replay = await NetShortfallAsync(productId, variantId, warehouseId, batch, lotDay,
                qtyBaseDelta, sourceType, sourceId, date, ct);
            if (replay.IsFailure) return Result.Failure<StockApplyResult>(replay.Error);
        }

        var abs = Math.Abs(qtyBaseDelta);
        var valued = abs * lotCost;
        return Result.Success(new StockApplyResult(qtyBaseDelta, lotCost, valued)
        {
            BatchNo = batch,
            ReceivedOn = existing.ReceivedOn,
            ExpiryDate = expiryAfter,
        });
    }

    /// <summary>When the unbatched layer stands negative and a batched lot has just
    /// arrived, moves the lesser of the arrival and the deficit out of the lot and
    /// into the unbatched layer at the lot's cost.</summary>
    private async Task<Result> NetShortfallAsync(
        Guid productId, Guid? variantId, Guid warehouseId, string batch, DateOnly lotDay,
        decimal arrived, AllocationTargetType? sourceType, Guid? sourceId, DateOnly date, CancellationToken ct)
    {
        // Netting happens only while the unbatched layer stands below zero.
        var shortLayer = await FindLayerAsync(productId, variantId, warehouseId, "", receivedOn: null, ct);
        if (shortLayer is null || shortLayer.QtyBase >= 0) return Result.Success();

        var receipt = await FindLayerAsync(productId, variantId, warehouseId, batch, lotDay, ct);
        if (receipt is null || receipt.QtyBase <= 0) return Result.Success();

        // Example: 10 arrive and the unbatched layer stands at −4: 4 move over, and 6 stay in the
        // lot.
        var settle = Math.Min(arrived, -shortLayer.QtyBase);
        if (settle <= 0) return Result.Success();

        // The cost is read before the lot is drawn down; it is also the cost the unbatched receipt
        // settles the hole against.
        var cost = receipt.MovingAvgCost;

        var fromLot = await ApplyAsync(
            productId, variantId, warehouseId, batch, StockMovementType.AdjustmentOut,
            -settle, 0m, sourceType, sourceId, null, date, ct,
            receivedOn: lotDay, netShortfall: false);
        if (fromLot.IsFailure)
            return Result.Failure(fromLot.Error);

        // The quantity actually taken, after any tolerance snap, is what goes back in.
        var moved = -fromLot.Value.QtyBaseDelta;
        var toShort = await ApplyAsync(
            productId, variantId, warehouseId, null, StockMovementType.AdjustmentIn,
            moved, cost, sourceType, sourceId, null, date, ct,
            netShortfall: false);
        if (toShort.IsFailure)
            return Result.Failure(toShort.Error);

        return Result.Success();
    }

    /// <summary>Queues an oversold-stock settlement, posted to the books just
    /// before the transaction commits.</summary>
    private Task RecordSettlementAsync(
        DateOnly date, decimal amount, Guid? sourceId, AllocationTargetType? sourceType, CancellationToken ct)
    {
        // A zero amount needs no journal, so nothing is queued.
        if (amount == 0)
            return Task.CompletedTask;

        db.PendingStockSettlements.Add(new PendingStockSettlement(date, amount, sourceType, sourceId));
        // Registered under one key on each call, so one commit posts all queued settlements
        // together.
        db.OnBeforeCommit("stock-settlement", PostSettlementsAsync);
        return Task.CompletedTask;
    }

    /// <summary>Posts the queued settlements, one journal per day: a positive
    /// amount debits COGS and credits Inventory, a negative one the reverse. The
    /// memo names the purchases behind them.</summary>
    private async Task<Result> PostSettlementsAsync(CancellationToken ct)
    {
        if (db.PendingStockSettlements.Count == 0)
            return Result.Success();

        var settlements = new List<(DateOnly Date, decimal Amount, string? Number)>();
        foreach (var s in db.PendingStockSettlements)
        {
            string? number = null;
            if (s.SourceId is Guid id && s.SourceType == AllocationTargetType.Purchase)
            {
                // A purchase added in this unit of work is not in the database yet, so the tracked
                // copy is checked first.
                number = db.Purchases.Local.FirstOrDefault(p => p.Id == id)?.Number
                         ?? await db.Purchases.AsNoTracking()
                             .Where(p => p.Id == id).Select(p => p.Number).FirstOrDefaultAsync(ct);
            }
            settlements.Add((s.Date, s.Amount, number));
        }

        var byDay = settlements
            .GroupBy(s => s.Date)
            .Select(g => (Date: g.Key,
                          Amount: g.Sum(s => s.Amount),
                          Numbers: g.Select(s => s.Number).Where(n => n != null).Distinct().ToList()))
            .OrderBy(g => g.Date)
            .ToList();

        var cogs = await journal.ResolveControlAccountAsync(ControlAccountType.Cogs, ct);
        var inventory = await journal.ResolveControlAccountAsync(ControlAccountType.Inventory, ct);

        foreach (var (day, amount, numbers) in byDay)
        {
            // Settlements on one day can cancel out; a net of zero posts no journal.
            if (amount == 0)
                continue;

            var refs = numbers.Count > 0 ? " · " + string.Join(", ", numbers) : "";
            var memo = "Oversold stock settled" + refs;
            var lines = amount > 0
                ? new[]
                {
                    new JournalLineInput(cogs, amount, 0m, null, "Oversold stock settled"),
                    new JournalLineInput(inventory, 0m, amount, null, "Oversold stock settled"),
                }
                : new[]
                {
                    new JournalLineInput(inventory, -amount, 0m, null, "Oversold stock settled"),
                    new JournalLineInput(cogs, 0m, -amount, null, "Oversold stock settled"),
                };

            // Any failure is returned before the queue is cleared, so the settlements stay queued.
            var posted = await journal.PostAsync(day, JournalSource.Manual, null, null, memo, lines, ct);
            if (posted.IsFailure)
                return posted;
        }

        db.PendingStockSettlements.Clear();
        return Result.Success();
    }

    /// <summary>The layer for a product, batch and (optionally) arrival day —
    /// tracked rows first, so unsaved layers are found too.</summary>
    private async Task<StockBalance?> FindLayerAsync(
        Guid productId, Guid? variantId, Guid warehouseId, string batch, DateOnly? receivedOn, CancellationToken ct)
    {
        // Layers changed or added earlier in this unit of work must be found before they reach the
        // database, or a second layer would be created.
        var local = db.StockBalances.Local.FirstOrDefault(s =>
            s.ProductId == productId && s.VariantId == variantId && s.WarehouseId == warehouseId
            && s.BatchNo == batch && (receivedOn == null || s.ReceivedOn == receivedOn));
        return local ?? await db.StockBalances.FirstOrDefaultAsync(s =>
            s.ProductId == productId && s.VariantId == variantId && s.WarehouseId == warehouseId
            && s.BatchNo == batch && (receivedOn == null || s.ReceivedOn == receivedOn), ct);
    }

    /// <summary>Loads the open layers (and the one named by <paramref name="alsoId"/>)
    /// into the tracker, then returns every tracked layer of the item in the warehouse.</summary>
    private async Task<List<StockBalance>> LayersAsync(
        Guid productId, Guid? variantId, Guid warehouseId, CancellationToken ct, Guid? alsoId = null)
    {
        // Only open layers are loaded (plus the requested one), but the tracked result also
        // includes emptied layers this unit of work already touched.
        await db.StockBalances
            .Where(s => s.ProductId == productId && s.VariantId == variantId && s.WarehouseId == warehouseId
                        && (s.QtyBase > 0 || s.Id == alsoId))
            .LoadAsync(ct);

        return db.StockBalances.Local
            .Where(s => s.ProductId == productId && s.VariantId == variantId && s.WarehouseId == warehouseId)
            .ToList();
    }

    /// <summary>Issues the quantity from the lots the filter picks, one movement per
    /// lot. With <paramref name="allowShort"/> the uncovered remainder is taken from
    /// the unbatched layer as a negative at a shortfall cost.</summary>
    public async Task<Result<LotIssue>> IssueLotsAsync(
        Guid productId, Guid? variantId, Guid warehouseId, decimal qtyBase,
        LotFilter filter, StockMovementType type,
        AllocationTargetType? sourceType, Guid? sourceId, Guid? sourceLineId,
        DateOnly date, CancellationToken ct, bool expiredFirst = false,
        bool allowShort = false, decimal? specificValue = null)
    {
        var plan = await PlanLotsAsync(productId, variantId, warehouseId, qtyBase, filter, type,
            sourceType, sourceId, sourceLineId, date, ct, expiredFirst, allowShort);
        if (plan.IsFailure)
            return Result.Failure<LotIssue>(plan.Error);

        var (taken, shortBy) = plan.Value;
        // A fixed value applies only when exactly one lot covers the whole issue; it cannot be
        // split across several lots.
        var costFixed = specificValue is >= 0 && taken.Count == 1 && shortBy == 0
            ? specificValue
            : (decimal?)null;
        var lots = new List<LotTake>();

        foreach (var lot in taken)
        {
            var apply = await ApplyAsync(
                productId, variantId, warehouseId,
                lot.BatchNo.Length == 0 ? null : lot.BatchNo,
                type,
                -lot.QtyBase,
                unitCostForReceipt: 0m,
                sourceType, sourceId, sourceLineId,
                date, ct,
                undoReceiptValue: costFixed,
                receivedOn: lot.ReceivedOn);
            if (apply.IsFailure)
                return Result.Failure<LotIssue>(apply.Error);

            var cost = apply.Value.CostAmount;
            if (costFixed is { } replayed)
            {
                // The division and product round-trip can drift by a fraction; this snaps the cost
                // back to the exact value given.
                if (Math.Abs(cost - replayed) < 0.0001m)
                    cost = replayed;
            }

            lots.Add(new LotTake(lot.LotId, lot.BatchNo, lot.ReceivedOn, apply.Value.ExpiryDate,
                -apply.Value.QtyBaseDelta, apply.Value.UnitCost, cost));
        }

        if (allowShort && shortBy > 0)
        {
            // Stock still on the unbatched layer is moved to a dated batch of its
            // own, so the layer can carry the shortfall alone.
            var ghost = await FindLayerAsync(productId, variantId, warehouseId, "", receivedOn: null, ct);
            if (ghost is not null && ghost.QtyBase > 0)
            {
                // The dated batch name keeps each date's moved stock apart.
                var oldBatch = $"OLD-{date:yyyyMMdd}";
                var givenUp = ghost.QtyBase;
                var givenUpCost = ghost.MovingAvgCost;
                var givenExpiry = ghost.ExpiryDate;
                var givenAt = ghost.ReceivedOn;

                var toOld = await ApplyAsync(
                    productId, variantId, warehouseId, null, StockMovementType.AdjustmentOut,
                    -givenUp, 0, sourceType, sourceId, null, date, ct,
                    netShortfall: false);
                if (toOld.IsFailure)
                    return Result.Failure<LotIssue>(toOld.Error);

                var restore = await ApplyAsync(
                    productId, variantId, warehouseId, oldBatch, StockMovementType.AdjustmentIn,
                    givenUp, givenUpCost, sourceType, sourceId, null, date, ct,
                    expiry: givenExpiry, receivedOn: givenAt, netShortfall: false);
                if (restore.IsFailure)
                    return Result.Failure<LotIssue>(restore.Error);

                // The unbatched layer is now empty, so its old expiry would wrongly block the
                // negative issue that follows.
                ghost.ExpiryDate = null;
            }

            // The cost falls back to the last lot taken only when the unbatched layer has no
            // average of its own.
            var shortCost = lots.Count > 0 ? lots[^1].UnitCost : 0m;
            shortCost = await ShortCostAsync(productId, variantId, warehouseId, shortCost, ct);

            var shortApply = await ApplyAsync(
                productId, variantId, warehouseId, null, type,
                -shortBy, 0m,
                sourceType, sourceId, sourceLineId, date, ct,
                allowNegativeAtCost: shortCost);
            if (shortApply.IsFailure)
                return Result.Failure<LotIssue>(shortApply.Error);

            var shortLayer = await FindLayerAsync(productId, variantId, warehouseId, "", receivedOn: null, ct);

            // Guid.Empty stands only where no unbatched layer is tracked.
            lots.Add(new LotTake(shortLayer?.Id ?? Guid.Empty, "", shortLayer?.ReceivedOn ?? date, null,
                shortBy, shortApply.Value.UnitCost, shortApply.Value.CostAmount));
        }

        return Result.Success(new LotIssue(lots) { ShortQtyBase = shortBy });
    }

    /// <summary>Works out, without applying, which lots a consumption would draw from.</summary>
    public async Task<Result<IReadOnlyList<LotTake>>> PlanLotsAsync(Guid productId, Guid? variantId, Guid warehouseId,
        decimal qtyBase, LotFilter filter, StockMovementType type, DateOnly date, CancellationToken ct,
        bool expiredFirst = false)
    {
        var plan = await PlanLotsAsync(productId, variantId, warehouseId, qtyBase, filter, type,
            sourceType: null, sourceId: null, sourceLineId: null, date, ct,
            expiredFirst: expiredFirst, allowShort: false);
        return plan.IsFailure
            ? Result.Failure<IReadOnlyList<LotTake>>(plan.Error)
            : Result.Success(plan.Value.Taken);
    }

    /// <summary>Picks the lots an issue draws from, in lot order, and how much of
    /// it no lot covers. Sales and consumption never draw on expired lots.</summary>
    private async Task<Result<(IReadOnlyList<LotTake> Taken, decimal ShortBy)>> PlanLotsAsync(
        Guid productId, Guid? variantId, Guid warehouseId, decimal qtyBase,
        LotFilter filter, StockMovementType type,
        AllocationTargetType? sourceType, Guid? sourceId, Guid? sourceLineId,
        DateOnly date, CancellationToken ct, bool expiredFirst = false, bool allowShort = false)
    {
        qtyBase = Math.Round(qtyBase, 6, MidpointRounding.AwayFromZero);
        if (qtyBase <= 0)
            return Result.Failure<(IReadOnlyList<LotTake>, decimal)>(
                Error.Validation("Stock movement quantity cannot be zero."));

        var layers = await LayersAsync(productId, variantId, warehouseId, ct, (filter as LotFilter.Exact)?.LotId);
        var candidates = filter switch
        {
            LotFilter.Exact exact => layers.Where(l => l.Id == exact.LotId).ToList(),
            LotFilter.Number number => layers.Where(l => l.BatchNo == number.BatchNo).ToList(),
            _ => layers,
        };

        // An exact lot from another product or warehouse fails here instead of being treated as
        // empty.
        if (filter is LotFilter.Exact && candidates.Count == 0)
            return Result.Failure<(IReadOnlyList<LotTake>, decimal)>(Error.Validation(
                "বাছাই করা লটটি এই দোকানে এই পণ্যের নয়। The chosen lot is not this item's lot in this store."));

        var open = LotOrder.Sort(candidates.Where(l => l.QtyBase > 0)).ToList();
        var fresh = open.Where(l => !LotOrder.IsExpired(l, date)).ToList();
        var expired = open.Where(l => LotOrder.IsExpired(l, date)).ToList();

        List<StockBalance> usable;
        if (type is StockMovementType.Sale or StockMovementType.ProductionUsed)
            usable = fresh;
        else if (expiredFirst)
            usable = [.. expired, .. fresh];
        else
            usable = [.. fresh, .. expired];

        var available = usable.Sum(l => l.QtyBase);
        // Tolerance allows a request to exceed stock by conversion noise. With allowShort the
        // shortage is returned, not refused.
        if (!allowShort && available + SnapTolerance < qtyBase)
        {
            // Stock that is there but expired reports as expired, not as missing.
            var expiredLot = open.FirstOrDefault(l => LotOrder.IsExpired(l, date));
            if (type is StockMovementType.Sale or StockMovementType.ProductionUsed && expiredLot is not null)
            {
                // This call goes through ApplyAsync's expiry check to get its expired-lot message;
                // if that check passes, the insufficient-stock message below is used instead.
                var blocked = await ApplyAsync(
                    productId, variantId, warehouseId, expiredLot.BatchNo, type,
                    -qtyBase, 0m, sourceType, sourceId, sourceLineId, date, ct,
                    receivedOn: expiredLot.ReceivedOn);
                if (blocked.IsFailure)
                    return Result.Failure<(IReadOnlyList<LotTake>, decimal)>(blocked.Error);
            }

            var productName = await db.Products.AsNoTracking()
                .Where(p => p.Id == productId).Select(p => p.Name)
                .FirstOrDefaultAsync(ct);

            if (filter is LotFilter.Exact && usable.Count == 1)
            {
                var lot = usable[0];
                return Result.Failure<(IReadOnlyList<LotTake>, decimal)>(Error.Conflict(
                    $"লট {LotLabel(lot)}-এ আছে {Qty(lot.QtyBase)} — অটো বেছে নিন বা কম বিক্রি করুন। " +
                    $"Lot {LotLabel(lot)} has {Qty(lot.QtyBase)}, requested {Qty(qtyBase)} — choose Auto or sell less." +
                    (productName is null ? "" : $" — '{productName}'.")));
            }

            return Result.Failure<(IReadOnlyList<LotTake>, decimal)>(Error.Conflict(
                $"Insufficient stock: on-hand {Qty(available)}, requested {Qty(qtyBase)}" +
                (productName is null ? "." : $" — '{productName}'.")));
        }

        // A shortfall issue skips expired lots for every movement type; for a filtered request the
        // chosen lots come first, then the other fresh lots.
        var order = !allowShort
            ? usable
            : filter is LotFilter.Auto
                ? fresh
                : fresh.Where(l => candidates.Contains(l))
                    .Concat(fresh.Where(l => !candidates.Contains(l)))
                    .ToList();

        var taken = new List<LotTake>();
        var remaining = qtyBase;
        foreach (var lot in order)
        {
            if (remaining <= 0)
                break;

            // When the rest would leave no more than tolerance in the lot, the whole remainder is
            // taken from it.
            var take = remaining - lot.QtyBase <= SnapTolerance ? remaining : lot.QtyBase;
            taken.Add(new LotTake(lot.Id, lot.BatchNo ?? "", lot.ReceivedOn, lot.ExpiryDate,
                take, lot.MovingAvgCost, 0m));
            remaining -= take;
        }

        return Result.Success<(IReadOnlyList<LotTake> Taken, decimal ShortBy)>(
            (taken, remaining > 0 ? remaining : 0));
    }

    /// <summary>The unit cost a shortfall is carried at: the unbatched layer's
    /// average, else the cost of the last lot taken, else the variant's cost
    /// override, else the product's cost price.</summary>
    private async Task<decimal> ShortCostAsync(
        Guid productId, Guid? variantId, Guid warehouseId, decimal lastTakenCost, CancellationToken ct)
    {
        var here = await FindLayerAsync(productId, variantId, warehouseId, "", receivedOn: null, ct);
        // Only a positive average counts; a zero or negative average falls through to the next
        // source.
        if (here is { MovingAvgCost: > 0 } payable)
            return payable.MovingAvgCost;

        if (lastTakenCost > 0)
            return lastTakenCost;

        if (variantId is Guid vid)
        {
            var atts = await db.ProductVariants.AsNoTracking()
                .Where(v => v.Id == vid).Select(v => v.CostPriceOverride).FirstOrDefaultAsync(ct);
            if (atts is > 0)
                return atts.Value;
        }

        // A missing product gives zero cost.
        return await db.Products.AsNoTracking()
            .Where(p => p.Id == productId).Select(p => p.CostPrice).FirstOrDefaultAsync(ct);
    }

    /// <summary>A lot's reference as it is printed on a message: its batch number
    /// (or "—" when it has none) and the day it arrived.</summary>
    private static string LotLabel(StockBalance lot) =>
        $"{(string.IsNullOrEmpty(lot.BatchNo) ? "—" : lot.BatchNo)} · {lot.ReceivedOn.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}";

    /// <summary>Restates every open layer of the batch at <c>newUnitCost</c>,
    /// writing a zero-quantity cost movement for each.</summary>
    /// <returns>The total change in stock value.</returns>
    public async Task<Result<decimal>> RevalueAsync(
        Guid productId, Guid? variantId, Guid warehouseId, string batchNo,
        decimal newUnitCost, DateOnly date, CancellationToken ct)
    {
        // Zero is allowed, so stock can be written down to nothing.
        if (newUnitCost < 0)
            return Result.Failure<decimal>(Error.Validation("Unit cost cannot be negative."));

        var batch = batchNo ?? string.Empty;
        var layers = (await LayersAsync(productId, variantId, warehouseId, ct))
            .Where(s => s.BatchNo == batch && s.QtyBase > 0)
            .ToList();
        if (layers.Count == 0)
            return Result.Failure<decimal>(Error.Validation(
                "No on-hand stock to revalue for this item in this warehouse."));

        var recognisedAt = 0m;
        foreach (var layer in layers)
        {
            var prior = layer.QtyBase * layer.MovingAvgCost;
            var restated = layer.QtyBase * newUnitCost;
            // Example: 10 units at 4 restated at 5 adds 10 to the value recognised.
            recognisedAt += restated - prior;
            layer.MovingAvgCost = newUnitCost;

            db.StockMovements.Add(new StockMovement
            {
                BusinessId = tenant.BusinessId,
                ProductId = productId,
                VariantId = variantId,
                WarehouseId = warehouseId,
                BatchNo = batch,
                ReceivedOn = layer.ReceivedOn,
                ExpiryDate = layer.ExpiryDate,
                MovementType = StockMovementType.Revaluation,
                QtyBaseDelta = 0,
                UnitCost = newUnitCost,
                RunningQty = layer.QtyBase,
                RunningValue = restated,
                OccurredAtUtc = OccurredAt(date),
            });
        }

        return Result.Success(recognisedAt);
    }

    private static string Qty(decimal value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);
}
