using System.Collections.Generic;
using System.Linq;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class StoreAdminService : IStoreAdminService
{
    /// <summary>
    /// Turns a storefront order into a Quotation exactly as typed — same
    /// line units, same delivery charge. Conversion then turns it into a
    /// tax invoice the ordinary way. One click, one number, one invoice.
    /// </summary>
    private async Task<Result<StorefrontOrderDto>> ToQuotationCoreAsync(
        Guid id, CancellationToken ct)
    {
        // Lines are loaded eagerly because each one is copied onto the quotation.
        var order = await _db.StorefrontOrders.Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (order is null) return Error.NotFound("Order not found.");
        if (order.QuotationId is not null)
            return Error.Conflict("A quotation was already made from this order.");
        if (order.Status == StorefrontOrderStatus.Cancelled)
            return Error.Conflict("This order was cancelled.");

        // The units come from today's catalogue, not from the order.
        var productIds = order.Lines.Select(l => l.ProductId).ToList();
        var units = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new
            {
                p.Id,
                p.BaseUnitId,
                p.SecondaryUnitId,
                p.SecondaryUnitFactor,
            })
            .ToDictionaryAsync(p => p.Id,
                p => (Base: p.BaseUnitId, p.SecondaryUnitId, p.SecondaryUnitFactor), ct);

        // Comparing against the distinct ids lets two lines share one product. If the counts
        // differ, a product was deleted, and the unit lookups below would otherwise find no entry
        // for it.
        if (units.Count != productIds.Distinct().Count())
            return Error.Conflict("A product on this order no longer exists. Make the quotation by hand.");

        // A Quotation goes out in the business's own units, and a variable-
        // unit product has no single physical unit. If one has crept onto an
        // order — from an older build, or an edited one — say so, and let the
        // operator quote it by hand in the units they know.
        foreach (var line in order.Lines.Where(l => l.SecondaryQty is not null))
        {
            var u = units[line.ProductId];
            // Every line ordered in the secondary unit must still have one with a factor above 1. The first failing
            // line stops the whole conversion before anything is written.
            if (u.SecondaryUnitId is null || u.SecondaryUnitFactor <= 1)
                return Error.Conflict($"'{line.ProductName}' is no longer sold in pieces; edit the order first.");
        }

        // The quotation's dates come from the business calendar. For example, a quotation made on
        // the 10th is valid until the 17th.
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);

        // The order number always leads the note. Address, coupon and free note follow only when
        // present, joined with " — ".
        var notes = new List<string> { $"Online order {order.Number}" };
        if (!string.IsNullOrWhiteSpace(order.DeliveryAddress))
            notes.Add($"Deliver to: {order.DeliveryAddress.Trim()}");
        if (!string.IsNullOrWhiteSpace(order.CouponCode))
            notes.Add($"Coupon {order.CouponCode} (−{order.CouponDiscount:0.##})");
        if (!string.IsNullOrWhiteSpace(order.Note)) notes.Add(order.Note.Trim());

        // The order's own coupon is an amount, which is exactly what a
        // Quotation takes — so the conversion is honest, and the customer
        // never sees a discount change when their order becomes a sale.
        var quotation = await _quotations.CreateAsync(new CreateQuotation(
            order.PartyId,
            today,
            today.AddDays(7),
            (from l in order.Lines
             select new QuotationLineInputDto(
                 l.ProductId, l.VariantId,
                 units[l.ProductId].Base,
                 l.Qty, l.Rate)).ToList(),
            string.Join(" — ", notes),
            DocumentDiscount: order.DiscountAmount,
            Charges: order.DeliveryCharge > 0
                ? [new QuotationChargeInput("Delivery", order.DeliveryCharge)]
                : null,
            StorefrontOrderId: order.Id), ct);
        // Returning here leaves the order untouched, so a failed creation can simply be retried.
        if (quotation.IsFailure) return quotation.Error;

        // The order is linked only after the quotation exists. Setting QuotationId makes the guard
        // at the top refuse a second conversion.
        order.QuotationId = quotation.Value.Id;
        // Only a New order moves to Confirmed. Any other non-cancelled status is kept as it is.
        if (order.Status == StorefrontOrderStatus.New)
            order.Status = StorefrontOrderStatus.Confirmed;
        await _db.SaveChangesAsync(ct);

        return Result.Success(await MapAsync(order, ct));
    }
}
