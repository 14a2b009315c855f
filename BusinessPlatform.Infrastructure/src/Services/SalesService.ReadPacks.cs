using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Billing;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Packs;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    public async Task<Result<IReadOnlyList<SaleLotDto>>> LotsAsync(Guid productId, Guid? variantId, Guid? warehouseId,
        CancellationToken ct = default)
    {
        // A warehouse passed in is used as it is. The branch default is looked up only when none
        // is given.
        var wh = warehouseId ?? await _branch.DefaultWarehouseIdAsync(null, ct);
        if (wh is not { } warehouse)
            return Error.Validation("No warehouse specified and this branch has no warehouse.");
        var b = await _branch.ForWarehouseAsync(warehouse, ct);
        if (b.IsFailure) return b.Error;

        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        var stock = await _db.StockBalances.AsNoTracking()
            .Where(s => s.ProductId == productId && s.VariantId == variantId && s.WarehouseId == warehouse && s.QtyBase > 0)
            .ToListAsync(ct);

        var rank = 0;
        // Rank numbers lots 0, 1, 2 in the order the rows are returned, so the first lot to draw
        // from is rank 0.
        return Result.Success<IReadOnlyList<SaleLotDto>>(LotOrder.Sort(stock)
            .Select(s => new SaleLotDto(
                s.Id, s.BatchNo, s.ReceivedOn, s.ExpiryDate, s.QtyBase,
                LotOrder.IsExpired(s, today), rank++))
            .ToList()); // the explicit order, not the order the rows came out in
    }

    /// <summary>
    /// Reads a bill that sells a prepaid pack, one that draws on a pack a customer already has, or one that does neither.
    /// </summary>
    private async Task<Result<PackSale>> ReadPacksAsync(IReadOnlyDictionary<Guid, Product> products,
        CreateSalesInvoice input, Party party, CancellationToken ct)
    {
        var sells = input.Lines.Any(l => products[l.ProductId].IsPack);
        var uses = input.Lines.Where(l => l.RedeemPackId is not null).ToList();
        if (!sells && uses.Count == 0) return PackSale.None;

        if (party.IsSystemWalkIn)
            return Error.Validation(sells
                ? "A prepaid pack belongs to a named customer. Pick or add the customer first."
                : "A pack session is used by a named customer. Pick the customer first.");
        if (input.ForDelivery)
            return Error.Validation("A prepaid pack can't go out for delivery. Bill it on its own.");
        if (input.EmiMonths is not null)
            return Error.Validation("A prepaid pack can't be sold on EMI.");
        if (input.RecurringInvoiceId is not null || input.StorefrontOrderId is not null)
            return Error.Validation("A prepaid pack can't be on a recurring bill or an online order.");
        // A coupon is only refused when the bill sells a pack. A bill that only uses sessions may
        // still carry one.
        if (sells && !string.IsNullOrWhiteSpace(input.CouponCode))
            return Error.Validation("A coupon can't be used on a bill that sells a prepaid pack.");
        // Any consignment lot on any line blocks the whole bill, even one that neither sells nor
        // uses a pack.
        if (input.Lines.Any(l => l.ConsignmentLotId is not null))
            return Error.Validation("A bill that sells goods for others can't also sell or use a prepaid pack.");

        foreach (var line in input.Lines)
        {
            var product = products[line.ProductId];
            if (product.IsPack && line.RedeemPackId is not null)
                return Error.Validation($"'{product.Name}' is a pack. A session can't be used to pay for a pack.");
            if (product.IsPack && (!product.IsService || product.PackSessions is null or < 1))
                return Error.Validation($"'{product.Name}' is not set up as a prepaid pack.");
            if (product.IsPack && line.Qty != decimal.Floor(line.Qty))
                return Error.Validation($"Sell '{product.Name}' in whole packs.");
            // A client chooses who performed the service on the day, so the pack itself names no staff member.
            if (product.IsPack && line.ServiceProviderId is not null)
                return Error.Validation(
                    $"Don't name a staff member on the pack '{product.Name}'. Name who did the work when a session is used.");
        }

        var sale = new PackSale { Sells = sells };
        // A bill that only sells packs returns here, so no pack row is locked or read.
        if (uses.Count == 0) return sale;

        // The pack is locked before it is read. Two bills using the last session at once would otherwise both pass this
        // check, and both zero the balance afterwards - a session sold twice.
        var packIds = uses.Select(l => l.RedeemPackId!.Value).Distinct().OrderBy(id => id).ToList();
        foreach (var id in packIds)
            await _db.LockDocumentAsync("customer-pack", id, ct);

        // The packs are read only after every lock is held, so the status, expiry and sessions
        // left seen here can't be changed by another bill until this one finishes.
        foreach (var pack in await _db.CustomerPacks.Where(p => packIds.Contains(p.Id)).ToListAsync(ct))
            sale.Packs[pack.Id] = pack;

        var uses1 = new Dictionary<Guid, int>();
        foreach (var line in uses)
        {
            var product = products[line.ProductId];
            if (!product.IsService)
                return Error.Validation($"A pack session pays for a service, and '{product.Name}' is not one.");
            // A fractional or zero quantity is refused here, so the cast to int below never drops
            // a fraction, and every quantity added to the running total is at least 1.
            if (line.Qty != decimal.Floor(line.Qty) || line.Qty < 1)
                return Error.Validation(
                    $"A pack pays for whole sessions: use 1, 2, 3 of '{product.Name}', not {line.Qty:0.##}.");
            // A pack that belongs to another customer gets the same message as one that does not
            // exist.
            if (!sale.Packs.TryGetValue(line.RedeemPackId!.Value, out var pack) || pack.PartyId != party.Id)
                return Error.Validation("That pack was not found for this customer.");
            if (pack.Status != PackStatus.Active)
                return Error.Conflict(
                    $"The pack '{pack.Name}' is {(pack.Status == PackStatus.Used ? "fully used" : pack.Status == PackStatus.Expired ? "expired" : "cancelled")}.");
            if (input.Date < pack.SoldOn)
                return Error.Validation(
                    $"The pack '{pack.Name}' was sold on {pack.SoldOn:dd-MM-yyyy}, so a session can't be used on {input.Date:dd-MM-yyyy}.");
            // The expiry day itself counts as expired: a pack expiring on the 10th can be used up
            // to the 9th, and a bill dated the 10th is refused.
            if (pack.ExpiresOn is { } expiry && input.Date >= expiry)
                return Error.Conflict($"The pack '{pack.Name}' expired on {expiry:dd-MM-yyyy}.");
            if (pack.CoversProductId is { } covers && covers != line.ProductId)
                return Error.Validation($"The pack '{pack.Name}' does not cover '{product.Name}'.");

            // Two lines on the same pack count together: six sessions on a five-session pack must not pass because neither
            // line on its own is bigger than five.
            uses1[pack.Id] = uses1.GetValueOrDefault(pack.Id) + (int)line.Qty;
            // The check runs after each line is added, so the bill fails on the first line that
            // takes the running total past the sessions left. For example, a pack with 5 left and
            // lines of 3 and 3 fails on the second line with "uses 6".
            if (uses1[pack.Id] > pack.SessionsLeft)
                return Error.Conflict(
                    $"The pack '{pack.Name}' has {pack.SessionsLeft} session{(pack.SessionsLeft == 1 ? "" : "s")} left, and this bill uses {uses1[pack.Id]}.");
        }

        return sale;
    }
}
