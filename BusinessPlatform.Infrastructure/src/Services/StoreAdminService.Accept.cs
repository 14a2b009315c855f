/*
 * Accepts a storefront order by turning it into a sales invoice, all under a business-wide stock
 * lock taken first. The order and its lines are loaded and checked, then each product's unit data
 * is read again to check lines sold in pieces. The method then works out a sales channel, the
 * discount that will actually be billed and any payment, and builds the charge label and narration
 * text before calling the sales service. The order is linked to the new invoice, given the
 * invoice's totals, marked completed and saved only after the invoice is created.
 */
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class StoreAdminService : IStoreAdminService
{
    /// <summary>Stock-decrement lock + order load + bill pieces + save.</summary>
    private async Task<Result<StorefrontOrderDto>> AcceptCoreAsync(
        Guid id, DeliverStorefrontOrder input, CancellationToken token)
    {
        // Serialize stock decrements for the WHOLE accept — validation reads and the
        // PIECES line-level stock check below must not see pre-sale quantities when
        // two accepts race.
        await StorefrontStock.LockAsync(_db, _db.CurrentBusinessId, token);

        // Lines are loaded with the order because every later step reads their product ids,
        // quantities, rates and secondary quantities.
        var order = await _db.StorefrontOrders
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id, token);
        if (order is null) return Result.Failure<StorefrontOrderDto>(Error.NotFound("Order not found."));
        // A set invoice link means an earlier accept already finished, and checking it under the
        // lock stops a racing accept from billing the order twice.
        if (order.SalesInvoiceId is not null)
            return Result.Failure<StorefrontOrderDto>(Error.Conflict("This order is already billed."));
        // When IsEditable reports false, the error it outputs is returned unchanged.
        if (!IsEditable(order, out var editErr)) return Result.Failure<StorefrontOrderDto>(editErr!.Value);
        if (order.Lines.Count == 0)
            return Result.Failure<StorefrontOrderDto>(Error.Validation("This order has no items."));

        // Pieces sale: the factor/convertibility are re-read now, since they may
        // have changed after the order was placed.
        var productIds = order.Lines.Select(l => l.ProductId).Distinct().ToList();
        var units = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.BaseUnitId, p.SecondaryUnitId, p.SecondaryUnitFactor })
            .ToDictionaryAsync(p => p.Id, p => (p.BaseUnitId, p.SecondaryUnitId, p.SecondaryUnitFactor), token);
        // Distinct ids are compared with the dictionary size, so one deleted product among three
        // distinct ids gives 2 against 3 and stops the accept.
        if (units.Count != productIds.Count)
            return Result.Failure<StorefrontOrderDto>(
                Error.Conflict("A product on this order no longer exists. Edit the order first."));
        foreach (var line in order.Lines.Where(l => l.SecondaryQty is not null))
        {
            // A pieces line fails when its product has lost its secondary unit or its factor has
            // dropped to 1 or below.
            if (units[line.ProductId].SecondaryUnitId is null || units[line.ProductId].SecondaryUnitFactor <= 1)
                return Result.Failure<StorefrontOrderDto>(Error.Conflict(
                    $"'{line.ProductName}' is no longer sold in pieces; edit the order first."));
        }

        // Default channel: the first active online channel ("Website" preferred).
        var channelId = await _db.SalesChannels.AsNoTracking()
            .Where(c => c.IsActive && c.IsOnline)
            .OrderBy(c => c.Name == "Website" ? 0 : 1).ThenBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c => (Guid?)c.Id)
            .FirstOrDefaultAsync(token);

        // Coupon: bill with the order's real discount; if it can't be honoured anymore,
        // drop it rather than failing the accept. When the coupon is dropped, its shown
        // savings fold into DiscountAmount so the grand total stays what the shopper was quoted.
        string? couponCode = null;
        // Billing starts from the order's stored discount, and the coupon amount is added to it
        // only if the coupon is dropped.
        var discountAmount = order.DiscountAmount;
        if (order.CouponCode is not null && order.CouponDiscount > 0)
        {
            var pretaxRef = order.SubTotal - discountAmount;
            var check = await CouponRules.EvaluateAsync(
                _db, order.CouponCode, pretaxRef, order.PartyId, false, false, token);
            // Example: with a subtotal of 500, a discount of 50 and a coupon worth 40, the coupon
            // is checked against 450; if rejected, the discount becomes 50 + min(40, 450) = 90,
            // and Math.Max keeps a negative reference from adding a negative amount.
            if (check.IsSuccess)
                couponCode = order.CouponCode;
            else
                discountAmount += Math.Min(order.CouponDiscount, Math.Max(0, pretaxRef));
        }

        // Received is rounded to cents and floored at zero, so -3 becomes 0, and anything up to
        // half a cent counts as no payment below.
        var received = Math.Max(0m, Math.Round(input.Received, 2));
        IReadOnlyList<SalesPaymentInput>? applyPayment = null;
        // A full receipt is passed through PayInFull and PayInFullAccountId rather than as a
        // payment line, so the two paths never both record money.
        if (!input.ReceiveFull && received > 0.005m)
        {
            // A partial receipt becomes the only payment line, so it must name the account the
            // money went into.
            if (input.FinancialAccountId is not { } acct)
                return Result.Failure<StorefrontOrderDto>(
                    Error.Validation("Select the account the money went into."));
            applyPayment = [new SalesPaymentInput(acct, input.Method, received)];
        }
        // A full receipt needs an account too, because it is passed as PayInFullAccountId.
        if (input.ReceiveFull && input.FinancialAccountId is null)
            return Result.Failure<StorefrontOrderDto>(
                Error.Validation("Select the account the money went into."));

        // With a delivery charge and another charge labelled "Packing", the label becomes
        // "Delivery + Packing"; with neither charge, no label is passed.
        var notes = new List<string>();
        if (order.DeliveryCharge > 0) notes.Add("Delivery");
        if (order.OtherCharge > 0) notes.Add(order.OtherChargeLabel ?? "Charge");
        var label = notes.Count > 0 ? string.Join(" + ", notes) : null;

        // Narration parts are joined with " — " into one invoice note, and empty address or note
        // values are skipped.
        var narration = new List<string> { $"Online order {order.Number}" };
        if (!string.IsNullOrWhiteSpace(order.DeliveryAddress)) narration.Add($"Deliver to: {order.DeliveryAddress}");
        if (!string.IsNullOrWhiteSpace(order.Note)) narration.Add(order.Note!);
        if (!string.IsNullOrWhiteSpace(input.Notes)) narration.Add(input.Notes.Trim());

        var (dateToday, _) = await BusinessClock.TodayAsync(_db, token);
        // The sale is cash only when the full amount is received; lines are sorted by product name
        // and billed in each product's base unit, and both charges go in as one amount.
        var created = await _sales.CreateAsync(new CreateSalesInvoice(
            order.PartyId,
            input.WarehouseId,
            dateToday,
            input.ReceiveFull ? SaleType.Cash : SaleType.Credit,
            order.Lines.OrderBy(l => l.ProductName).Select(l => new SalesLineInput(
                l.ProductId, l.VariantId, units[l.ProductId].BaseUnitId, null!, l.Qty, l.Rate)).ToList(),
            applyPayment,
            discountAmount,
            order.DeliveryCharge + order.OtherCharge,
            string.Join(" — ", narration),
            TaxRate: order.TaxRate,
            ChargesLabel: label,
            DueDate: input.DueDate,
            SalesChannelId: channelId,
            RewardRedeemed: Math.Max(0m, input.RewardRedeemed),
            PayInFull: input.ReceiveFull,
            PayInFullAccountId: input.ReceiveFull ? input.FinancialAccountId : null,
            PayInFullMethod: input.Method,
            CouponCode: couponCode,
            StorefrontOrderId: order.Id, ConfirmOverCreditLimit: input.ConfirmOverCreditLimit), token);
        // On failure the method returns before the order is changed, so the order stays unbilled
        // and editable.
        if (created.IsFailure) return Result.Failure<StorefrontOrderDto>(created.Error!);

        // The total and tax are copied from the invoice, so the order shows what was actually
        // billed after any coupon was dropped.
        order.SalesInvoiceId = created.Value!.Id;
        order.Total = created.Value.GrandTotal;
        order.TaxAmount = created.Value.TaxTotal;
        order.Status = StorefrontOrderStatus.Completed;
        order.StatusChangedAtUtc = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(token);
        return Result.Success<StorefrontOrderDto>(await MapAsync(order, token));
    }
}
