/*
 * Corrects a posted sales invoice by cancelling it and issuing a replacement built from the
 * caller's corrected sale, then linking the two bills. CorrectCoreAsync validates the request,
 * locks the invoice and reads an untracked snapshot of the original. It then refuses gold, job,
 * cold-storage, EMI, online-order, recurring, delivery, courier, closed-period and closed-shift
 * bills, and runs two refusal hooks. Next it rewrites the incoming sale so the replacement
 * inherits the original's date, till, staff, single-lot batches, coupon, serials, warranty choice
 * and referrer. Only then does it call CancelCoreAsync and CreateCoreAsync in that order, repoint
 * appointments and bookings, and finish with one guarded save.
 */
using System.Data;
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Services;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    /// <summary>
    /// Returns the replacement invoice on success. Every refusal returns an Error before
    /// CancelCoreAsync runs, and a retry with a known reference returns the replacement that
    /// reference already produced.
    /// </summary>
    private async Task<Result<SalesInvoiceDto>> CorrectCoreAsync(Guid id, CorrectSalesInvoice input,
        CancellationToken ct)
    {
        // A null input and a missing sale both fail here. After this check, input is known to be
        // non-null, so input.Reason below needs no null check on input.
        if (input?.Sale is not { } sale)
            return Error.Validation("Send the corrected bill.");
        // The reference is required because the retry check and the final verification both find
        // the replacement by it alone.
        if (sale.ClientRef is not { } clientRef)
            return Error.Validation(
                "A correction needs its own reference, so a retry can never issue two bills.");
        // A null reason passes, and only a string longer than 150 characters is refused.
        if (input.Reason is { Length: > 150 })
            return Error.Validation("Keep the reason under 150 characters.");

        // This bill and the one corrected from it are serialised as one.
        await UnitOfWork.LockDocumentAsync(_db, "sales-invoice", id, ct);

        // Projected and untracked, so these values stay as they were before the void even after
        // CancelCoreAsync changes the row. Later steps copy the number, date, staff and link
        // fields from this snapshot.
        var old = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Id == id)
            .Select(i => new
            {
                i.Number, i.Status, i.Date, i.CreatedAtUtc, i.BusinessId, i.BranchId, i.PartyId,
                i.WarehouseId, i.CounterId, i.ShiftId, i.SalesPersonId, i.SalesChannelId,
                i.EmiMonths, i.StorefrontOrderId, i.RecurringInvoiceId, i.DeliveryStage,
                i.ReplacedByInvoiceId, i.ReturnDaysPromised, i.CouponId, i.CouponDiscount,
                i.CreatedByUserId,
                i.SaleCostTotal, i.SaleCostsJson, i.SaleCostAccountId,
                i.JobId, i.ReferrerId,
            })
            .FirstOrDefaultAsync(ct);
        if (old is null)
            return Error.NotFound("Invoice not found.");

        // Re-raised into the bill's own branch.
        var fromBranch = await _branch.GuardDocumentAsync(old.BranchId, ct);
        // A non-null guard result is returned as it is, with nothing written yet.
        if (fromBranch is { } branchError) return branchError;

        // Checked before anything is voided.
        var hook = await RefuseConsignmentCorrectionAsync(id, input, ct);
        if (hook is { } hookError) return hookError;

        // A gold bill is priced from the day's rate and is never re-raised.
        var gold = await _db.SalesInvoices.AsNoTracking()
            .AnyAsync(i => i.Id == id
                           && (i.OldGoldPurchaseId != null || i.Lines.Any(l => l.GoldWeightRoti != null)), ct);
        // A bill counts as gold when it took in old gold or when any of its lines carries a gold
        // weight.
        if (gold)
            return Error.Conflict(
                "A gold bill is priced from the day's rate, so it can't be corrected. Cancel it and bill it again.");

        var packRefusal = await RefusePackCorrectionAsync(id, input, ct);
        if (packRefusal is { } packError) return packError;

        // A retry with the same reference returns the bill it already issued.
        var reused = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.ClientRef == clientRef)
            .Select(i => new { i.Id, i.ReplacesInvoiceId })
            .FirstOrDefaultAsync(ct);
        // A reference found on a bill that replaces this id means an earlier attempt succeeded, so
        // that bill is returned. On any other bill the reference is refused. This runs before the
        // status checks because a successful attempt leaves the original cancelled, and that check
        // would otherwise report a conflict.
        if (reused is not null)
            return reused.ReplacesInvoiceId == id
                ? await GetAsync(reused.Id, ct)
                : Error.Conflict("That reference already belongs to another bill. Reload and try again.");

        if (old.Status == DocumentStatus.Cancelled)
        {
            // The replacement's number is looked up only for the message. A missing link row
            // leaves the number blank in the text.
            if (old.ReplacedByInvoiceId is { } replacement)
            {
                var link = await GetDocumentLinkAsync(replacement, ct);
                return Error.Conflict(
                    $"Invoice {old.Number} was already corrected as {link?.Number}. Open that bill instead.");
            }
            return Error.Conflict($"Invoice {old.Number} is cancelled, so there is nothing to correct.");
        }
        if (old.Status == DocumentStatus.Draft)
            return Error.Validation("A draft isn't posted yet. Open it and finish it instead.");

        // A non-null result means the bill is outside its allowed change window, and that error is
        // returned unchanged.
        var window = await ChangeWindow.CheckAsync(_db, old.Date, old.CreatedAtUtc,
            $"invoice {old.Number}", "corrected", ct);
        if (window is { } windowError) return windowError;

        // Each check from here refuses a bill tied to other records, and its message names the
        // route to take instead.
        if (old.JobId is not null)
            return Error.Conflict(
                "A job bill carries costs paid for the client, so it can't be corrected. Void it (the costs go back to unbilled) and bill the job again.");
        if (await StorageRules.HasLiveReleaseAsync(_db, id, ct))
            return Error.Conflict(
                "This is a cold-storage rent bill, so it can't be corrected. Void it (the bags go back on the lot) and release them again.");
        if (old.EmiMonths is not null)
            return Error.Conflict(
                "An EMI sale has an instalment schedule, so it can't be corrected. Cancel it and bill it again.");
        if (old.StorefrontOrderId is not null)
            return Error.Conflict(
                "This bill fulfils an online order, so it can't be corrected here. Cancel it and bill the order again.");
        if (old.RecurringInvoiceId is not null)
            return Error.Conflict(
                "This bill was raised by a recurring plan, so it can't be corrected. Cancel it and change the plan.");
        if (old.DeliveryStage is not null)
            return Error.Conflict(
                "This sale was sent out for delivery, so it can't be corrected. Cancel it (or mark the parcel returned) and bill it again.");

        // Returned and cancelled parcels no longer block the correction. A parcel with any other
        // outcome does.
        var parcel = await _db.CourierConsignments.AsNoTracking()
            .AnyAsync(c => c.MatchedInvoiceId == id
                           && c.Outcome != CourierOutcome.Returned
                           && c.Outcome != CourierOutcome.Cancelled, ct);
        if (parcel)
            return Error.Conflict(
                "A courier parcel is booked for this bill. Cancel the parcel with the courier first, then correct the bill.");

        // Any non-null answer from the books lock blocks the correction, and this message replaces
        // that answer's own text.
        if (await BooksLock.CheckAsync(_db, old.BusinessId, old.Date, ct) is not null)
            return Error.Conflict(
                "This bill is in a period that has been closed, so it can't be corrected. Raise a sales return or a new bill dated today.");

        // A bill with no shift skips this check. A bill rung up in a shift that is no longer open
        // is refused.
        if (old.ShiftId is { } shift
            && !await _db.CounterShifts.AsNoTracking()
                .AnyAsync(s => s.Id == shift && s.Status == ShiftStatus.Open, ct))
            return Error.Conflict(
                "The shift this bill was rung up in is closed and its cash counted, so it can't be corrected. Raise a sales return, or cancel it and bill again in the open shift.");

        // These three checks test the corrected sale, not the original. The 0.005 margin ignores
        // dues below half a hundredth, so 0.004 passes and 0.01 is refused.
        if (sale.EmiMonths is not null)
            return Error.Validation("A bill can't be corrected into an EMI sale. Cancel it and bill it as EMI.");
        if (sale.ForDelivery)
            return Error.Validation(
                "A bill can't be corrected into a delivery sale. Cancel it and bill it for delivery.");
        if (sale.SettleOutstanding > 0.005m)
            return Error.Validation(
                "A corrected bill can't also collect older dues. Take that money with Receive payment.");

        // Cancelling the old bill frees its lots; the new one takes those lots back where it can.
        var custody = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoiceId == id)
            .Select(l => new { l.Id, l.ProductId, l.VariantId, l.UnitId, l.Qty })
            .ToListAsync(ct);
        // Only movements on these lines count. A Sale movement with a negative base delta is stock
        // that left on this bill.
        var oldLineIds = custody.Select(l => l.Id).ToList();
        var moved = await _db.StockMovements.AsNoTracking()
            .Where(m => m.SourceDocumentType == AllocationTargetType.SalesInvoice
                     && m.SourceDocumentId == id
                     && m.MovementType == StockMovementType.Sale
                     && m.QtyBaseDelta < 0
                     && m.SourceLineId != null && oldLineIds.Contains(m.SourceLineId.Value))
            .Select(m => new
            {
                LineId = m.SourceLineId!.Value, m.ProductId, m.VariantId, m.WarehouseId,
                m.BatchNo, m.ReceivedOn
            })
            .ToListAsync(ct);
        // A movement whose product differs from its line's product marks that product as a part of
        // another line. Such a product is never pinned to a lot.
        var lineProduct = custody
            .ToDictionary(l => l.Id, l => l.ProductId);
        // Products that left stock as a part of another line's product.
        var alsoAPart = moved.Where(m => lineProduct.GetValueOrDefault(m.LineId) != m.ProductId)
            .Select(m => (m.ProductId, m.VariantId))
            .ToHashSet();
        // A product taken from exactly one lot.
        var lots = moved.Where(m => !alsoAPart.Contains((m.ProductId, m.VariantId)))
            .Select(m => new { m.ProductId, m.VariantId, m.WarehouseId, m.BatchNo, m.ReceivedOn })
            .Distinct()
            .GroupBy(m => (m.ProductId, m.VariantId))
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First());
        // Keyed by product and variant, each entry holds the balance row to pin and the original
        // line's unit and quantity.
        var pinned = new Dictionary<(Guid, Guid?), (Guid LotId, Guid UnitId, decimal Qty)>();
        foreach (var (key, lot) in lots)
        {
            // When the corrected sale names a different warehouse from the lot's, that product is
            // left unpinned.
            if (sale.WarehouseId is { } warehouseId && warehouseId != lot.WarehouseId) continue;
            var bought = custody.Where(l => (l.ProductId, l.VariantId) == key).ToList();
            // Pinning needs exactly one original line for the product. For example, two lines of
            // the same item, 3 and 2 units, leave it unpinned, as does stock taken from two
            // different lots, which the Count() == 1 filter above drops.
            if (bought.Count != 1) continue;
            var batch = await _db.StockBalances.AsNoTracking()
                .Where(b => b.ProductId == lot.ProductId && b.VariantId == lot.VariantId
                            && b.WarehouseId == lot.WarehouseId && b.BatchNo == lot.BatchNo
                            && b.ReceivedOn == lot.ReceivedOn)
                .Select(b => (Guid?)b.Id).FirstOrDefaultAsync(ct);
            // A lot whose balance row can no longer be found leaves its product unpinned.
            if (batch is { } lotId)
                // The unit this bill measured the quantity out in, not the lot's book unit.
                pinned[key] = (lotId, bought[0].UnitId, bought[0].Qty);
        }

        // Every corrected line of a pinned product gets the same LotId. Lines of other products
        // keep whatever LotId they came with.
        if (pinned.Count > 0 && sale.Lines is { } saleLines)
            sale = sale with
            {
                Lines = saleLines.Select(l => pinned.TryGetValue((l.ProductId, l.VariantId), out var pin)
                    ? l with { LotId = pin.LotId }
                    : l).ToList(),
            };

        // The bill is redated to the original.
        sale = sale with { Date = old.Date, Number = null, WarehouseId = sale.WarehouseId ?? old.WarehouseId };
        // The salesperson always comes from the original bill. A channel chosen in the correction
        // wins over the old one.
        sale = sale with
        {
            // The same till for the replacement; a counter without a shift is never carried.
            CounterId = old.ShiftId is null ? null : old.CounterId,
            SalesPersonId = old.SalesPersonId,
            SalesChannelId = sale.SalesChannelId ?? old.SalesChannelId,

            // An order fulfilment and a plan-raised bill describe the original bill only.
            StorefrontOrderId = null,
            RecurringInvoiceId = null,
        };

        // A caller who is neither the owner nor allowed to record expenses keeps the original
        // bill's sale costs.
        if (old.SaleCostTotal > 0m)
        {
            // Reads the owner of the current business. A missing row gives null, which is not
            // equal to the current user.
            var business = await _db.Businesses.AsNoTracking()
                .Where(b => b.Id == _db.CurrentBusinessId)
                .Select(b => b.OwnerUserId)
                .FirstOrDefaultAsync(ct);
            // The permission is only checked when the caller is not the owner, because ||
            // short-circuits.
            var whoEndsTheTill = _currentUser.UserId == business
                                 || await _permissions.HasAsync("Expense.Create", ct);
            if (!whoEndsTheTill)
            {
                // The corrected sale's own costs and account are replaced by the original's stored
                // ones. An empty stored list gives no costs.
                sale = sale with
                {
                    SaleCosts = string.IsNullOrEmpty(old.SaleCostsJson)
                        ? null
                        : JsonSerializer.Deserialize<List<PurchaseExtraCostInput>>(
                            old.SaleCostsJson, SaleCostJson),
                    SaleCostAccountId = old.SaleCostAccountId,
                };
                _saleCostsCarried = true;
            }
        }

        // The coupon and the customer's balance only carry over to the same customer.
        var buyer = sale.PartyId ?? await _db.Parties.AsNoTracking()
            .Where(p => p.IsSystemWalkIn).Select(p => (Guid?)p.Id).FirstOrDefaultAsync(ct);
        // With no party on the corrected sale, the buyer is the system walk-in party. A walk-in
        // bill corrected to a walk-in therefore keeps its coupon, while a change of customer drops
        // it.
        var couponClient = buyer == old.PartyId ? old.CouponId : null;
        var oldCoupon = couponClient is { } couponId
            ? (couponId, old.CouponDiscount)
            : ((Guid, decimal)?)null;
        decimal? oldCredit = null;
        // oldCredit stays null when the customer changes, and that null is what reaches
        // CreateCoreAsync. For the same customer, the party row is locked before its balance is
        // read.
        if (buyer == old.PartyId)
        {
            await UnitOfWork.LockDocumentAsync(_db, "party", old.PartyId, ct);
            oldCredit = await _db.Parties.AsNoTracking().Where(p => p.Id == old.PartyId)
                .Select(p => (decimal?)p.Balance).FirstOrDefaultAsync(ct);
        }

        // The serials the bill being corrected still holds for its buyer.
        var heldSerials = await SerialLedger.HeldByAsync(_db, id, null, ct);
        // Lists the original line ids that already have a warranty record.
        var carded = await _db.WarrantyRecords.AsNoTracking()
            .Where(w => w.SalesInvoiceId == id).Select(w => w.SalesInvoiceLineId)
            .Distinct().ToListAsync(ct);

        // A product counts as warranted when its warranty is lifetime or its duration is positive.
        // The inner join drops any line whose product row is missing.
        var lines = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoiceId == id)
            .Join(_db.Products.AsNoTracking(), l => l.ProductId, p => p.Id,
                (l, p) => new
                {
                    l.Id, l.ProductId, l.VariantId, l.UnitId, l.Qty, l.QtyBase,
                    Warranted = (p.WarrantyUnit == WarrantyUnit.Lifetime || p.WarrantyDuration > 0),
                })
            .ToListAsync(ct);
        // Warranted products the original bill issued no warranty card for.
        var warrantyOffKeys = lines.Where(l => l.Warranted)
            .GroupBy(l => (l.ProductId, l.VariantId))
            .Where(g => g.All(l => !carded.Contains(l.Id)))
            .Select(g => g.Key).ToHashSet();
        // Base units per unit of each product, as the original lines measured them.
        var factor = lines.Where(l => l.Qty > 0)
            .GroupBy(l => (l.ProductId, l.UnitId))
            .ToDictionary(g => g.Key, g => g.Average(l => l.QtyBase / l.Qty));
        // Lines are rewritten only when there are held serials or warranty-off products to apply.
        if (heldSerials.Count > 0 || warrantyOffKeys.Count > 0)
        {
            if (sale.Lines is { } corrected)
            {
                sale = sale with
                {
                    Lines = corrected.Select(l =>
                    {
                        var key = (l.ProductId, l.VariantId);
                        // Named serials are deduplicated ignoring case, so "ab1" and "AB1" count
                        // once.
                        var serials = (l.Serials ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                        // No serials named: the held ones come back, as many as the corrected
                        // quantity covers.
                        if (serials.Count == 0
                            && heldSerials.TryGetValue(key, out var held)
                            && factor.TryGetValue((l.ProductId, l.UnitId), out var per))
                        {
                            // need is measured in base units. For example, 2 boxes at an average
                            // of 6 base units per box need 12 serials, and these are taken in the
                            // ledger's order if at least 12 are held. A fractional need such as
                            // 1.5, a zero need, or a need above the held count leaves the line's
                            // serials as they were.
                            var need = l.Qty * per;
                            if (need > 0m && need % 1 == 0 && need <= held.Count)
                                serials = held.Take((int)need).ToList();
                        }

                        // WarrantyOff is only ever turned on here, never cleared, so a line the
                        // user switched off stays off.
                        return l with
                        {
                            Serials = serials.Count > 0 ? serials : l.Serials,
                            WarrantyOff = l.WarrantyOff || warrantyOffKeys.Contains(key),
                        };
                    }).ToList(),
                };
            }
        }

        // A referrer left blank falls back to the original bill's referrer, while a referrer given
        // in the correction is kept.
        if (sale.ReferrerId is null && old.ReferrerId is not null)
            sale = sale with { ReferrerId = old.ReferrerId };

        // Void the original, then issue its replacement.
        var reason = string.IsNullOrWhiteSpace(input.Reason) ? null : input.Reason.Trim();
        // The trimmed reason is added to the cancel stamp, for example "corrected, wrong price".
        var stamp = reason is null ? "corrected" : $"corrected, {reason}";
        // Cancelling comes before creating so the stock the old bill held is back before the
        // replacement takes it. A cancel failure returns before any new bill exists.
        var voided = await CancelCoreAsync(id, new CancelDocument(stamp), ct, null, false);
        if (voided.IsFailure) return voided.Error;

        // Measured on the post-void books.
        if (await _db.StockShortfalls.AsNoTracking().AnyAsync(s => s.SalesInvoiceId == id, ct))
            sale = sale with { AllowShortfall = true };

        // The coupon and the balance read from the snapshot are passed alongside the corrected
        // sale.
        var recorded = await CreateCoreAsync(sale, ct, oldCoupon, oldCredit, null);
        if (recorded.IsFailure) return recorded.Error;
        var newId = recorded.Value.Id;
        // The result must be a new, non-cancelled bill that carries this reference. A reused id,
        // or a missing or cancelled row, is reported as a conflict.
        if (newId == id
            || !await _db.SalesInvoices.AsNoTracking()
                .AnyAsync(i => i.Id == newId && i.ClientRef == clientRef
                               && i.Status != DocumentStatus.Cancelled, ct))
            return Error.Conflict(
                "The corrected bill could not be issued, so nothing was changed. Reload and try again.");

        // Both bills are loaded tracked so that the links and copied fields below are written by
        // the final save.
        var @new = await _db.SalesInvoices.FirstAsync(i => i.Id == newId, ct);
        var original = await _db.SalesInvoices.FirstAsync(i => i.Id == id, ct);
        @new.ReplacesInvoiceId = id;

        // Appointments billed on the original move to the replacement.
        var appointments = await _db.Appointments
            .Where(x => x.SalesInvoiceId == id).ToListAsync(ct);
        // Only the invoice link on each appointment changes.
        foreach (var a in appointments) a.SalesInvoiceId = newId;
        // Bookings recorded on the original carry the same link.
        var visits = await _db.Bookings
            .Where(x => x.SalesInvoiceId == id).ToListAsync(ct);
        // Only the invoice link on each booking changes.
        foreach (var b in visits) b.SalesInvoiceId = newId;
        original.ReplacedByInvoiceId = newId;

        // The copy carries the original's creation time, return promise, counter and staff.
        @new.CreatedAtUtc = old.CreatedAtUtc;
        // CreatedAtUtc keeps the original moment, while CorrectedAtUtc records when this
        // correction happened.
        @new.CorrectedAtUtc = DateTimeOffset.UtcNow;
        @new.ReturnDaysPromised = old.ReturnDaysPromised;
        // ??= fills the counter only if the replacement has none, even when the original had no
        // shift. SalesPersonId is overwritten without any condition.
        @new.CounterId ??= old.CounterId;
        @new.SalesPersonId = old.SalesPersonId;
        // A corrected bill shows who raised it, not who re-issued it.
        if (old.CreatedByUserId != Guid.Empty)
            @new.CreatedByUserId = old.CreatedByUserId;
        // Warranty records of the original bill are removed.
        _db.WarrantyRecords.RemoveRange(await _db.WarrantyRecords
            .Where(w => w.SalesInvoiceId == id).ToListAsync(ct));
        // One save commits the links, the copied fields, the moved appointments and bookings, and
        // the removed warranty records. On a concurrency failure its own message is returned.
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This invoice was changed by someone else while it was being corrected, so nothing was recorded. Reload it and try again.", ct);
        if (saved.IsFailure) return saved.Error;

        // The replacement is read back through GetAsync, the same call the retry path uses, so
        // both paths return the same shape.
        return await GetAsync(newId, ct);
    }
}
