using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The one coupon rule that applying a coupon uses. The running bill asks
/// whether a code is worth taking, and the invoice write asks again before
/// saving the row. With a single copy of the rule, the checkout cannot show
/// a discount that the saved bill does not carry, or the other way round.
/// </summary>
internal static class CouponRules
{
    // Operators and finance staff type codes too — save10 must find the
    // SAVE10 row. The generator only emits A–Z, 0–9 and '-'.
    public static string Normalize(string code) =>
        new string((code ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Which apply rule a failure message came out of, as a short reason
    /// code (expired, used up, …). It has to be read off the message
    /// because the rules return their words whole; the checks run in the
    /// order the rules speak.
    /// </summary>
    public static string FailureCode(string message)
    {
        // Checks run in the order the rules return their messages, so the first phrase that
        // matches names the reason code. Changing a message's wording means changing its phrase
        // here too.
        if (message.Contains("does not exist", StringComparison.OrdinalIgnoreCase)) return "not_found";
        if (message.Contains("is switched off", StringComparison.OrdinalIgnoreCase)) return "inactive";
        if (message.Contains("starts on", StringComparison.OrdinalIgnoreCase)) return "not_started";
        if (message.Contains("expired on", StringComparison.OrdinalIgnoreCase)) return "expired";
        if (message.Contains("needs a bill of at least", StringComparison.OrdinalIgnoreCase)) return "min_purchase";
        if (message.Contains("has been used up", StringComparison.OrdinalIgnoreCase)) return "used_up";
        if (message.Contains("is per customer", StringComparison.OrdinalIgnoreCase)) return "per_customer";
        // A customer who has reached the per-customer limit gets the same reason code as a coupon
        // whose overall limit is used up.
        if (message.Contains("has already used", StringComparison.OrdinalIgnoreCase)) return "used_up";
        if (message.Contains("takes nothing off", StringComparison.OrdinalIgnoreCase)) return "no_discount";
        return "unknown";
    }

    /// <summary>
    /// Is this coupon worth taking off this bill? Every reason it is not
    /// is one sentence, returned as a validation error.
    ///
    /// `keep` is an invoice coupon the apply will leave where it is: an
    /// amend re-keys the lines of a bill that already carries that coupon.
    /// A kept coupon passes the date and usage-count rules instead of being
    /// rejected, and its discount is then clamped at the bill's own
    /// discount, so an amend that keeps the code can never raise it.
    ///
    /// `replayDate` replaces the business date for a sale that is being
    /// replayed after it was queued offline. For such a replay, a usage
    /// limit that has been passed by a coupon not kept on the bill is not
    /// a rejection: the reason goes to `replayLean` instead.
    /// A live apply passes none of these.
    /// </summary>
    public static async Task<Result<(SalesCoupon Coupon, decimal Discount)>> EvaluateAsync(
        AppDbContext db, string code, decimal billAmount, Guid partyId, bool partyIsWalkIn,
        bool lockRow, CancellationToken ct,
        (Guid Id, decimal Discount)? keep = null,
        DateOnly? replayDate = null,
        // Receives the reason when a replayed sale passes a usage limit.
        Action<string>? replayLean = null)
    {
        Result<(SalesCoupon, decimal)> Reject(string message) =>
            Error.Validation(message);

        // Spaces are stripped and the code is upper-cased, so " save 10" looks up SAVE10. An input
        // that is empty after this is refused before any database read.
        var norm = Normalize(code);
        if (norm.Length == 0) return Reject("Enter a coupon code.");

        var coupon = await db.SalesCoupons.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Code == norm, ct);
        if (coupon is null) return Reject($"Coupon '{norm}' does not exist.");
        if (!coupon.IsActive) return Reject($"Coupon '{norm}' is switched off.");

        // A keep only counts when its Id matches the coupon this code finds. A keep naming a
        // different coupon gets no leniency.
        var kept = keep is { } k && k.Id == coupon.Id;

        // "Today" is the business's date no matter which machine asked.
        // A replayed sale brings its own date back.
        var leaned = false;
        // A replay checks the dates against the queued sale's own date, not against the current
        // business date.
        var today = replayDate ?? (await BusinessClock.TodayAsync(db, ct)).Date;
        if (coupon.StartsOn is { } starts && today < starts)
        {
            if (!kept) return Reject($"Coupon '{norm}' starts on {starts:dd MMM yyyy}.");
            leaned = true;     // re-keep of a bill this coupon already discounted
        }
        if (coupon.EndsOn is { } ends && today > ends)
        {
            if (!kept) return Reject($"Coupon '{norm}' expired on {ends:dd MMM yyyy}.");
            leaned = true;
        }
        // 0.005 is half a paisa — a bill that shows as the threshold on a
        // two-decimal display is not refused for a fraction below it.
        if (billAmount < coupon.MinPurchase - 0.005m)
            return Reject($"Coupon '{norm}' needs a bill of at least {coupon.MinPurchase:0.##}.");

        // Lock the row so two concurrent bills cannot both take the last
        // use.
        if (lockRow)
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"""SELECT 1 FROM sales_coupons WHERE "Id" = {coupon.Id} FOR UPDATE""", ct);

        // Voided invoices give the use back. The same query feeds both the overall count and the
        // per-customer count, and it is read after the row lock.
        var uses = db.SalesInvoices.AsNoTracking()
            .Where(i => i.CouponId == coupon.Id && i.Status != DocumentStatus.Cancelled);

        // With a limit of 100 and 100 live invoices, the next bill is refused, because the count
        // already meets the limit.
        if (coupon.UsageLimit is { } limit && await uses.CountAsync(ct) >= limit)
        {
            // A replayed sale that was not already on the bill is kept rather than refused,
            // because the sale has already happened. A kept coupon passes but is marked as leaned.
            if (replayDate is not null && !kept) { replayLean?.Invoke($"coupon {norm} was used past its limit of {limit}"); }
            else { if (!kept) return Reject($"Coupon '{norm}' has been used up."); leaned = true; }
        }

        if (coupon.PerCustomerLimit is { } perCustomer)
        {
            // A walk-in carries no customer to count against, so a coupon
            // with a per-customer limit needs the customer selected first.
            if (partyIsWalkIn) { if (!kept) return Reject($"Coupon '{norm}' is per customer — select the customer first."); leaned = true; }
            else if (await uses.CountAsync(i => i.PartyId == partyId, ct) >= perCustomer)
            {
                if (replayDate is not null && !kept) { replayLean?.Invoke($"coupon {norm} was used again by this customer past its limit"); }
                else { if (!kept) return Reject("This customer has already used coupon '" + norm + "'."); leaned = true; }
            }
        }

        // A fixed-amount coupon takes its Value as it stands. For example, 10% of a bill of 1200
        // is 120.
        var discount = coupon.DiscountType == CouponDiscountType.Percent
            ? billAmount * coupon.Value / 100m
            : coupon.Value;
        // Only a percent coupon has a cap, and a MaxDiscount of zero means no cap. A cap of 100
        // turns the 120 above into 100.
        if (coupon.DiscountType == CouponDiscountType.Percent && coupon.MaxDiscount is { } max && max > 0)
            discount = Math.Min(discount, max);
        // The discount never goes below zero or above the bill. A fixed 50 off a bill of 30 gives
        // 30, which is then rounded to two decimals.
        discount = Math.Round(Math.Clamp(discount, 0m, Math.Max(0m, billAmount)), 2, MidpointRounding.AwayFromZero);

        // A kept coupon that only passed because it was already on the bill
        // never takes off more than the bill already carries.
        if (leaned && keep is { } prior)
            discount = Math.Min(discount, prior.Discount);

        // A discount of zero is refused. This includes a kept coupon whose earlier discount on the
        // bill was zero.
        if (discount <= 0m)
            return Reject($"Coupon '{norm}' takes nothing off this bill.");

        return Result.Success<(SalesCoupon, decimal)>((coupon, discount));
    }
}
