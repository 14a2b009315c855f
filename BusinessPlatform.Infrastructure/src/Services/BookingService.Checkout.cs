using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BookingService : IBookingService
{
    /// <summary>
    /// Bills the whole stay against its guest: the booked units and any
    /// extras become one sales invoice for the party, the booking is linked
    /// to it and it is checked out.
    /// </summary>
    public async Task<Result<BookingCheckoutResult>> CheckoutAsync(
        Guid id, BookingCheckout? payment, CancellationToken ct = default)
    {
        var gate = await EnsureFeatureAsync(ct);
        if (gate.IsFailure) return (Result<BookingCheckoutResult>)gate.Error;

        var booking = await _db.Bookings.FirstOrDefaultAsync(b => b.Id == id, ct);
        if (booking is null) return Error.NotFound("Booking not found.");
        // A booking that already points at an invoice is refused, so a repeated checkout cannot
        // bill the same stay twice.
        if (booking.SalesInvoiceId is not null)
            return Error.Validation("This booking has already been billed.");
        if (booking.Status is BookingStatus.Cancelled or BookingStatus.NoShow)
            return Error.Validation("A cancelled or no-show booking cannot be billed.");

        var product = await _db.Products.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == booking.ProductId, ct);
        if (product is null) return Error.Validation("Bookable service not found.");

        // The discount and the payment are the two things the desk decides at
        // the till — the stay itself is untouched. Out of range is rejected
        // rather than clamped.
        var discountAmount = payment?.DiscountAmount ?? 0m;
        var discountPercent = payment?.DiscountPercent ?? 0m;
        if (discountAmount < 0m || discountPercent < 0m || discountPercent > 100m)
            return Error.Validation("The discount must be between zero and the bill.");
        if (discountAmount > 0m && discountPercent > 0m)
            return Error.Validation("Give the discount as an amount or as a percent, not both.");

        // The bill's payments. Zero-value payments are dropped; the flat form
        // turns its one tender into a single payment.
        var splits = (payment?.Payments ?? []).Where(x => x.Amount > 0m).ToList();
        // The flat tender is used only when no split payments survive the zero filter, and only
        // when it names an account. Otherwise it is ignored rather than rejected.
        if (splits.Count == 0 && payment is { Amount: > 0m, FinancialAccountId: { } account })
            splits.Add(new SalesPaymentInput(account, payment.Method, payment.Amount));
        // An empty account id fails the whole checkout instead of being dropped, because the money
        // would otherwise land nowhere.
        if (splits.Any(x => x.FinancialAccountId == Guid.Empty))
            return Error.Validation("Pick the account for each payment.");

        // With no payments the sale becomes a credit sale against the guest. Any payment at all
        // makes it a cash sale.
        var paymentsIn = splits.Count > 0 ? splits : null;

        var lines = new List<SalesLineInput>
        {
            // The stay itself: the booked units at the booked rate.
            new(
                booking.ProductId,
                VariantId: null,
                UnitId: product.BaseUnitId,
                BatchNo: null!,
                Qty: booking.Units,
                Rate: booking.Rate,
                DiscountPercent: discountPercent),
        };

        // Extra items added at checkout. Each is checked the way a billed
        // line is: a real item, at an honest quantity and price, where its
        // price comes down the same ladder as any other line — the rate
        // given, else the variant's, else the item's own.
        var extras = payment?.Extras ?? [];
        if (extras.Count > MaxExtraLines)
            return Error.Validation($"A bill can carry at most {MaxExtraLines} extra lines.");
        if (extras.Count > 0)
        {
            // All extra items are fetched in one query. Unknown ids show up later as a missing
            // dictionary entry, one line at a time.
            var ids = extras.Select(x => x.ProductId).Distinct().ToList();
            var products = await _db.Products.AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, ct);

            var variantIds = extras.Where(x => x.VariantId.HasValue)
                .Select(x => x.VariantId!.Value).Distinct().ToList();
            // When no extra names a variant, the variant query is skipped and an empty map is
            // used.
            var variants = variantIds.Count == 0
                ? []
                : await _db.ProductVariants.AsNoTracking()
                    .Where(v => variantIds.Contains(v.Id))
                    .ToDictionaryAsync(v => v.Id, ct);

            foreach (var extra in extras)
            {
                if (!products.TryGetValue(extra.ProductId, out var item))
                    return Error.Validation("An item on the bill was not found.");
                if (extra.Qty <= 0m)
                    return Error.Validation($"Quantity for '{item.Name}' must be greater than zero.");
                if (extra.Rate is < 0m)
                    return Error.Validation($"The price can't be negative for '{item.Name}'.");

                decimal? variantOverride = null;
                if (extra.VariantId is { } variantId)
                {
                    // A variant is accepted only under its own item. A variant of a different
                    // product is refused even when the id exists.
                    if (!variants.TryGetValue(variantId, out var variant)
                        || variant.ProductId != item.Id)
                        return Error.Validation($"That variant does not belong to '{item.Name}'.");
                    variantOverride = variant.PriceOverride;
                }

                // The first non-null value wins. With no rate given and a variant with no price
                // override, the line is billed at the item's sale price.
                var rate = extra.Rate ?? variantOverride ?? item.SalePrice;
                // Each extra line carries the same percent discount as the stay, so the percent
                // applies across the whole bill.
                lines.Add(new SalesLineInput(
                    item.Id,
                    VariantId: extra.VariantId,
                    UnitId: item.BaseUnitId,
                    BatchNo: null!,
                    Qty: extra.Qty,
                    Rate: rate,
                    DiscountPercent: discountPercent));
            }
        }

        // An advance already held for the stay counts as received against
        // the bill.
        var advance = booking.AdvanceRemaining > 0m ? booking.AdvanceRemaining : 0m;

        // The invoice date comes from the business clock read through the database, not from the
        // server's local date.
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        var checkout = await _sales.CreateAsync(
            new CreateSalesInvoice(
                PartyId: booking.PartyId,
                WarehouseId: null,
                Date: today,
                SaleType: paymentsIn is null ? SaleType.Credit : SaleType.Cash,
                Lines: lines,
                Payments: paymentsIn,
                DocumentDiscount: discountAmount,
                Notes: $"From booking {booking.Number}",
                ConfirmOverCreditLimit: payment?.ConfirmOverCreditLimit ?? false,
                CreditApplied: advance,
                ServiceChargePercent: payment?.ServiceChargePercent)
            { IsCheckout = true }, ct);

        // If the invoice fails, the booking is left unlinked and unchanged, so the checkout can be
        // tried again.
        if (checkout.IsFailure) return (Result<BookingCheckoutResult>)checkout.Error;

        // Link the invoice and close the booking: checked out is reached only here, billed.
        booking.SalesInvoiceId = checkout.Value!.Id;
        booking.Status = BookingStatus.CheckedOut;
        await _db.SaveChangesAsync(ct);

        return Result.Success(new BookingCheckoutResult(
            booking.Id, checkout.Value.Id, checkout.Value.Number));
    }
}
