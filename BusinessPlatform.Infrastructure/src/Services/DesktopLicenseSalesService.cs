using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.ManualPay;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Selling Cytanex Desktop. The customer pays once through a manual payment
/// method, sends the transaction ID, and an operator checks that the money
/// arrived and issues the key.
/// </summary>
public sealed class DesktopLicenseSalesService : IDesktopLicenseSalesService
{
    /// <summary>The months cloud sync can be bought for in one order.</summary>
    public static readonly int[] CloudSyncTerms = [1, 3, 6, 12];

    // A fixed offset instead of Asia/Dhaka: Bangladesh observes no daylight
    // saving, so here this is never wrong.
    private static readonly TimeSpan LocalOffset = TimeSpan.FromHours(6);
    private readonly AppDbContext _db;
    private readonly DesktopLicenseService _licenses;
    private readonly IManualPayMethodStore _methods;
    private readonly IConversionTracker _conversions;
    private readonly IAccountMailer _mailer;
    private readonly ICouponService _coupons;
    private readonly IAffiliateService _affiliates;
    private readonly IEntitlementService _entitlements;
    private readonly ILogger<DesktopLicenseSalesService> _log;

    public DesktopLicenseSalesService(
        AppDbContext db,
        DesktopLicenseService licenses,
        IManualPayMethodStore methods,
        IConversionTracker conversions,
        IAccountMailer mailer,
        ICouponService coupons,
        IAffiliateService affiliates,
        ILogger<DesktopLicenseSalesService> log,
        IEntitlementService entitlements)
    {
        _entitlements = entitlements;
        _mailer = mailer;
        _coupons = coupons;
        _affiliates = affiliates;
        _db = db;
        _licenses = licenses;
        _methods = methods;
        _conversions = conversions;
        _log = log;
    }

    // --- storefront ------------------------------------------------------

    public async Task<DesktopStoreDto> StoreAsync(CancellationToken ct)
    {
        // Only the plans that are actually sold this way. A plan with every
        // price at zero is part of the subscription and has nothing to sell
        // here. Ordered as displayed, cheapest first.
        var plans = await _db.Plans.AsNoTracking()
            .Where(p => p.IsActive && p.IsPublic &&
                (p.PriceDesktopLifetime > 0 || p.PriceMobileLifetime > 0 || p.PriceComboLifetime > 0))
            .OrderBy(p => p.DisplayOrder).ThenBy(p => p.PriceDesktopLifetime)
            .Select(p => new
            {
                p.Id,
                Offer = new DesktopOfferDto(
                    p.Code, p.Name, p.Description,
                    p.PriceDesktopLifetime, p.PriceDesktopLifetimeList,
                    p.PriceDesktopCloudYearly, p.DesktopDevices,
                    p.CurrencyCode,
                    p.PriceMobileLifetime, p.PriceMobileLifetimeList, p.MobileDevices,
                    p.PriceComboLifetime, p.PriceComboLifetimeList,
                    null),
            })
            .ToListAsync(ct);

        // A plan has one price, so one discount code per product. Priced in one
        // pass for the whole storefront, and attached to whatever is sold.
        var codes = await _coupons.PublicLicenceOffersAsync(plans.Select(r => r.Id).ToList(), ct);
        // Offers are looked up by plan code. A plan with no public offer is shown at its plain
        // price.
        var offers = plans
            .Select(r => codes.TryGetValue(r.Offer.PlanCode, out var offer) ? r.Offer with { Offers = offer } : r.Offer)
            .ToList();

        // Only the payment methods shown to the public.
        var methods = await _methods.ListAsync(enabledOnly: true, ct);

        return new(offers, methods);
    }

    // --- buyer-side ------------------------------------------------------

    /// <summary>
    /// Shows what a code would take off a purchase, and what it would cost, as
    /// the buyer types it. Nothing is recorded.
    /// </summary>
    public Task<CouponPreviewDto> PreviewCouponAsync(string code, string planCode, string product, CancellationToken ct)
        => _coupons.PreviewLicenceAsync(code, planCode, string.IsNullOrWhiteSpace(product) ? "desktop" : product.Trim().ToLowerInvariant(), ct);

    public async Task<Result<DesktopOrderPlacedDto>> PlaceOrderAsync(DesktopOrderInput input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.CustomerName)) return Error.Validation("Enter your name.");
        if (string.IsNullOrWhiteSpace(input.CustomerPhone)) return Error.Validation("Enter your phone number.");
        if (string.IsNullOrWhiteSpace(input.TrxId)) return Error.Validation("Enter the transaction ID of your payment.");
        // A claim secret shorter than 32 characters is refused, so every order stays claimable
        // only by whoever holds a long secret.
        if (string.IsNullOrWhiteSpace(input.ClaimSecret) || input.ClaimSecret.Length < 32)
            return Error.Validation("This order cannot be placed from here.");

        var product = string.IsNullOrWhiteSpace(input.Product) ? "desktop" : input.Product.Trim().ToLowerInvariant();
        if (!DesktopProducts.IsKnown(product))
            return Error.Validation("Choose Cytanex Desktop, the phone app, or the combo.");

        // Plan codes are matched trimmed and in lower case.
        var code = input.PlanCode.Trim().ToLowerInvariant();
        var plan = await _db.Plans.AsNoTracking().FirstOrDefaultAsync(p => p.Code == code && p.IsActive, ct);
        if (plan is null || PriceOf(plan, product) <= 0)
            return Error.Validation("This plan is not sold that way.");

        // The combo includes cloud sync in its price, so there is nothing to add.
        var withCloud = product == "combo" || input.WithCloudSync;
        // For the combo, a cloud sync request is ignored rather than refused, since its price
        // already includes cloud sync.
        if (input.WithCloudSync && product != "combo" && plan.PriceDesktopCloudYearly <= 0)
            return Error.Validation("Cloud sync is not offered with this plan.");

        var method = await _methods.ResolveAsync(input.MethodId, ct);
        if (method is null) return Error.Validation("Choose how you paid.");

        // Stored in upper case, so the same transaction ID typed in another case still collides.
        var trx = input.TrxId.Trim().ToUpperInvariant();

        // A live order is already waiting on this money. A refused one did not
        // account for the payment, so that transaction ID may be reused.
        var used = await _db.DesktopLicensePayments.AnyAsync(p =>
            p.Reference == trx && p.Status != PaymentVerificationStatus.Rejected, ct);
        // A transaction ID already given for a subscription payment cannot pay for a licence too.
        if (!used)
            used = await _db.SubscriptionPayments.AnyAsync(
                p => p.TrxId == trx && p.Status != PaymentVerificationStatus.Rejected, ct);
        if (used) return Error.Conflict("This transaction ID has already been used.");

        // The chosen product's price, plus a year of cloud sync if it was asked for.
        var gross = PriceOf(plan, product) + (product != "combo" && input.WithCloudSync ? plan.PriceDesktopCloudYearly : 0);
        var amount = gross;
        string? refusedCode = null;
        var order = new DesktopLicensePayment
        {
            Purpose = DesktopPaymentPurpose.Purchase,
            Status = PaymentVerificationStatus.Submitted,
            Method = method.Id,
            MethodLabel = method.Label,
            Amount = amount,
            CurrencyCode = plan.CurrencyCode,
            Reference = trx,
            SenderNumber = DesktopLicenseService.Blank(input.SenderNumber),
            PlanCode = plan.Code,
            Product = product,
            WithCloudSync = withCloud,
            CustomerName = input.CustomerName.Trim(),
            CustomerPhone = input.CustomerPhone.Trim(),
            CustomerEmail = DesktopLicenseService.Blank(input.CustomerEmail),
            DeviceId = DesktopLicenseService.Blank(input.DeviceId),
            FingerprintHash = DesktopLicenseService.Blank(input.FingerprintHash),
            ClaimSecretHash = Hash(input.ClaimSecret),
            AttributionJson = input.Tracking is null ? null : JsonSerializer.Serialize(input.Tracking),
            SubmittedAtUtc = DateTimeOffset.UtcNow,
        };

        // The code and the order land together, or not at all. The fields are
        // reset first because the transaction may run the work again.
        try
        {
            var saved = await UnitOfWork.InTransactionAsync(_db, async c =>
            {
                order.CouponCode = null;
                order.DiscountAmount = 0;
                order.Amount = gross;
                order.Note = null;
                refusedCode = null;

                if (!string.IsNullOrWhiteSpace(input.CouponCode))
                {
                    // Redeemed inside the same transaction as the order insert, so a failed insert
                    // does not leave a redemption behind.
                    var result = await _coupons.RedeemLicenceAsync(input.CouponCode, plan.Code, product, order.CustomerPhone, order.CustomerEmail, order.Id, c);
                    if (result.IsSuccess)
                    {
                        order.CouponCode = result.Value.Code;
                        order.DiscountAmount = result.Value.Discount;
                        order.Amount = gross - result.Value.Discount;
                    }
                    else
                    {
                        // The code was refused and the customer is still asked
                        // for the full price. The order is what they submitted,
                        // not the discounted figure.
                        refusedCode = result.Error.Message;
                        var offered = input.CouponCode.Trim();
                        // Only the first 64 characters of the offered code go into the note, so a
                        // long input cannot swell it.
                        order.Note = $"Offer code {offered[..Math.Min(offered.Length, 64)].ToUpperInvariant()} was not applied: {refusedCode} " +
                                     "The buyer may have sent the discounted amount.";
                    }
                }

                _db.DesktopLicensePayments.Add(order);
                await _db.SaveChangesAsync(c);
                return Result.Success();
            }, ct);
            if (saved.IsFailure) return saved.Error;
            // Read only after the transaction commits, so the tracked value and the returned
            // figure match what was saved, with or without a discount.
            amount = order.Amount;
        }
        catch (DbUpdateException)
        {
            // Two orders with the same money id are one payment submitted twice.
            return Error.Conflict("This transaction ID has already been used.");
        }

        await _conversions.TrackAsync(new ConversionEvent(
            "AddPaymentInfo",
            input.Tracking?.EventId ?? $"addpayment.desktop.{order.Id:N}",
            order.SubmittedAtUtc, Subject(order), amount, plan.CurrencyCode, Props(order),
            MirroredInBrowser: input.Tracking?.EventId is not null), ct);

        return Result.Success(new DesktopOrderPlacedDto(order.Id, amount, plan.CurrencyCode, order.DiscountAmount, refusedCode));
    }

    public async Task<DesktopLicenseOutcome> ClaimOrderAsync(Guid orderId, DesktopOrderClaimInput input, CancellationToken ct)
    {
        var order = await _db.DesktopLicensePayments.AsNoTracking().FirstOrDefaultAsync(p => p.Id == orderId, ct);

        // Same answer whether the order is unknown or the secret is wrong, so
        // an order number tells you nothing.
        if (order?.ClaimSecretHash is null || !FixedEquals(order.ClaimSecretHash, Hash(input.ClaimSecret)))
            return DesktopLicenseOutcome.Fail("invalid_key", "This order was not found.");

        return order.Status switch
        {
            PaymentVerificationStatus.Verified when order.LicenseId is { } licenseId =>
                await _licenses.ActivateLicenseAsync(licenseId, input.Device, ct),

            PaymentVerificationStatus.Rejected =>
                DesktopLicenseOutcome.Fail("order_rejected",
                    order.RejectionReason ?? "Your payment could not be verified. Please contact Cytanex support."),

            _ => DesktopLicenseOutcome.Fail("order_pending",
                "We have your order and are checking the payment. Your license arrives here automatically."),
        };
    }

    // --- operator review -------------------------------------------------

    public async Task<PagedResult<DesktopPaymentDto>> ListPaymentsAsync(
        PageRequest page, PaymentVerificationStatus? status, CancellationToken ct)
    {
        var query = _db.DesktopLicensePayments.AsNoTracking().AsQueryable();
        if (status is not null) query = query.Where(p => p.Status == status);

        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            // The search is a substring match. Any % or _ the operator types also acts as a
            // wildcard.
            var term = $"%{page.Search.Trim()}%";
            query = query.Where(p =>
                (p.Reference != null && EF.Functions.ILike(p.Reference, term)) ||
                (p.CustomerName != null && EF.Functions.ILike(p.CustomerName, term)) ||
                (p.CustomerPhone != null && EF.Functions.ILike(p.CustomerPhone, term)) ||
                (p.SenderNumber != null && EF.Functions.ILike(p.SenderNumber, term)) ||
                (p.License != null && EF.Functions.ILike(p.License.CustomerName, term)));
        }

        // Counted before paging, so the total covers every matching row.
        var total = await query.CountAsync(ct);

        // The pending queue is worked oldest first; every other view shows the
        // newest first.
        var ordered = status == PaymentVerificationStatus.Submitted
            ? query.OrderBy(p => p.SubmittedAtUtc)
            : query.OrderByDescending(p => p.SubmittedAtUtc);

        // A refund carries the original's money id, so it shows up as a second
        // row for the same payment unless the table is told about it.
        var refunded = await _db.DesktopLicensePayments.AsNoTracking()
            .Where(p => p.RefundsPaymentId != null)
            .GroupBy(p => p.RefundsPaymentId!.Value)
            .Select(g => new { PaymentId = g.Key, Sum = g.Sum(p => p.Amount) })
            .ToDictionaryAsync(x => x.PaymentId, x => x.Sum, ct);

        var rows = await ordered
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Select(p => new { Payment = p, Customer = p.License != null ? p.License.CustomerName : null })
            .ToListAsync(ct);

        return new PagedResult<DesktopPaymentDto>(
            rows.Select(r =>
            {
                var dto = ToDto(r.Payment, r.Customer);
                decimal negative;
                // Refund rows carry negative amounts, so the summed value is negated to get what
                // went back. A 1000 payment with refunds of -400 and -600 sums to -1000, giving
                // 1000 returned, and the row shows as refunded.
                var refundedAmount = refunded.TryGetValue(r.Payment.Id, out negative) ? -negative : 0;
                // A payment of zero or less is never marked refunded, even when nothing is owed
                // back on it.
                return dto with { IsRefunded = refundedAmount >= r.Payment.Amount && r.Payment.Amount > 0 };
            }).ToList(),
            total, page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<DesktopSalesSummaryDto> SummaryAsync(CancellationToken ct)
    {
        // Calendar month in Dhaka, which is where the money is and where "this
        // month" means anything to a person reading it.
        var localNow = DateTimeOffset.UtcNow.ToOffset(LocalOffset);
        // Midnight on the 1st in Dhaka, converted to UTC. The 1st at 00:00 +06:00 becomes 18:00
        // UTC on the previous day, so late-evening UTC orders on that day count towards the new
        // month.
        var monthStart = new DateTimeOffset(localNow.Year, localNow.Month, 1, 0, 0, 0, LocalOffset).ToUniversalTime();

        var verified = _db.DesktopLicensePayments.AsNoTracking()
            .Where(p => p.Status == PaymentVerificationStatus.Verified);

        // This grouping includes refunds, as negative amounts, and complimentary rows. The totals
        // below filter them as needed.
        var earned = await verified
            .GroupBy(p => new { p.IsComplimentary, p.Method })
            .Select(g => new { g.Key.IsComplimentary, g.Key.Method, Count = g.Count(), Sum = g.Sum(p => p.Amount) })
            .ToListAsync(ct);

        // Refund rows are verified and not complimentary, so Earned is net of refunds.
        var paid = earned.Where(m => !m.IsComplimentary).ToList();
        var thisMonth = await verified
            .Where(p => !p.IsComplimentary && p.SubmittedAtUtc >= monthStart)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0;
        // Refunds are verified rows with a negative amount, so they are already
        // inside the month's figure; they are stated separately only in the log.
        var monthRefunds = await verified
            .Where(p => p.Purpose == DesktopPaymentPurpose.Refund && p.SubmittedAtUtc >= monthStart)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0;
        _log.LogInformation("Desktop sales summary: month {Month} (refunds in it {Refunds})", thisMonth, monthRefunds);

        var pending = await _db.DesktopLicensePayments.AsNoTracking()
            .CountAsync(p => p.Status == PaymentVerificationStatus.Submitted, ct);

        // Refunds are left out, so Sold counts sales and is not reduced by money going back.
        var byHow = await verified
            .Where(p => !p.IsComplimentary && p.Purpose != DesktopPaymentPurpose.Refund)
            .GroupBy(p => p.Method)
            .Select(g => new { Key = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        var devices = await _db.DesktopActivations.AsNoTracking()
            .Where(a => a.DeactivatedAtUtc == null && a.License.Status == DesktopLicenseStatus.Active)
            .GroupBy(a => new { Trial = a.License.Kind == DesktopLicenseKind.Trial, Phone = a.Platform == "android" })
            .Select(g => new { g.Key.Trial, g.Key.Phone, Count = g.Count() })
            .ToListAsync(ct);

        // A device that is not android counts as a computer.
        return new DesktopSalesSummaryDto(
            RevenueTotal: paid.Sum(m => m.Sum),
            RevenueThisMonth: thisMonth,
            CurrencyCode: "BDT",
            PaidCount: byHow.Sum(m => m.Count),
            FreeCount: earned.Where(m => m.Method == "free").Sum(m => m.Count),
            OfferCount: earned.Where(m => m.Method == "offer").Sum(m => m.Count),
            PendingCount: pending,
            ActiveComputers: devices.Where(d => !d.Trial && !d.Phone).Sum(d => d.Count),
            TrialComputers: devices.Where(d => d.Trial && !d.Phone).Sum(d => d.Count),
            ActivePhones: devices.Where(d => !d.Trial && d.Phone).Sum(d => d.Count),
            TrialPhones: devices.Where(d => d.Trial && d.Phone).Sum(d => d.Count));
    }

    // --- verification ----------------------------------------------------

    /// <summary>
    /// Every money-moving path on this review sheet works a payment row against
    /// a figure it read first: verification tests <see cref="DesktopLicensePayment.Status"/>
    /// before issuing, a refund sums what has been returned before allowing
    /// more, and counts the rows before writing a new one. Two people acting at
    /// once can both read the old figure, and the race costs money either way
    /// (a key issued twice, or two refunds together passing the ceiling).
    ///
    /// Locking the payment row inside one transaction makes the second
    /// reviewer wait until the first has committed.
    /// </summary>
    private Task<T> ReviewingAsync<T>(Guid paymentId, Func<CancellationToken, Task<T>> work, CancellationToken ct)
        where T : Result => UnitOfWork.InTransactionAsync(_db,
        async c =>
        {
            // The lock is taken before the work reads anything. Every read in the work then sees
            // what the previous reviewer committed.
            await UnitOfWork.LockDocumentAsync(_db, "desktoppay", paymentId, c);
            return await work(c);
        }, ct);

    public async Task<Result<VerifiedDesktopOrderDto>> VerifyAsync(
        Guid paymentId, VerifyDesktopOrderInput input, Guid actorUserId, CancellationToken ct)
    {
        // A cloud sync payment belongs to an issued key, so it cannot be issued
        // as a payment for a new computer.
        var purpose = await _db.DesktopLicensePayments.AsNoTracking()
            .Where(p => p.Id == paymentId).Select(p => (DesktopPaymentPurpose?)p.Purpose).FirstOrDefaultAsync(ct);

        // An unknown payment id gives a null purpose and takes the sale path, which answers Not
        // found.
        if (purpose == DesktopPaymentPurpose.CloudSync)
        {
            // The key does not change, only what it allows, so the owner's
            // cached entitlements are dropped.
            var cloud = await ReviewingAsync(paymentId,
                c => VerifyCloudSyncCoreAsync(paymentId, actorUserId, c), ct);

            if (cloud.IsSuccess)
            {
                // The owner is read only after the transaction has committed, so the entitlement
                // cache is dropped only for a change that was saved.
                var owner = await _db.DesktopLicenses.AsNoTracking()
                    .Where(l => l.Id == cloud.Value.License.Id).Select(l => l.OwnerUserId).FirstOrDefaultAsync(ct);
                if (owner.HasValue) await _entitlements.InvalidateAsync(owner.Value, ct);
            }

            return cloud;
        }

        var core = await ReviewingAsync(paymentId,
            c => VerifyCoreAsync(paymentId, input, actorUserId, c), ct);
        if (core.IsFailure) return core.Error;

        var (order, plan, issued, now) = core.Value;

        // The mail and the tracking run after the commit. A failure in them cannot undo the issued
        // key, and a rolled-back verification sends nothing.
        if (order.CustomerEmail is not null)
            await _mailer.SendDesktopLicenseAsync(order.CustomerEmail, order.CustomerName ?? "", plan.Name, issued.LicenseKey,
                new DesktopLicenseMailProduct(
                    ProductName(order.Product),
                    issued.License.MaxDevices,
                    issued.License.MaxMobileDevices),
                ct);

        await _conversions.TrackAsync(new ConversionEvent(
            "Purchase", $"purchase.desktop.{order.Id:N}", now, Subject(order), order.Amount, order.CurrencyCode,
            Props(order)), ct);

        return Result.Success(new VerifiedDesktopOrderDto(ToDto(order, issued.License.CustomerName), issued.LicenseKey, issued.License));
    }

    /// <summary>Runs under <see cref="ReviewingAsync{T}"/>'s transaction and lock.</summary>
    private async Task<Result<(DesktopLicensePayment order, Plan plan, DesktopLicenseIssuedDto issued, DateTimeOffset now)>> VerifyCoreAsync(
        Guid paymentId, VerifyDesktopOrderInput input, Guid actorUserId, CancellationToken ct)
    {
        var order = await _db.DesktopLicensePayments.FirstOrDefaultAsync(p => p.Id == paymentId, ct);
        if (order is null) return Error.NotFound("Order not found.");
        // A linked licence also counts as reviewed, so a key is never issued twice for one order.
        if (order.Status != PaymentVerificationStatus.Submitted || order.LicenseId is not null)
            return Error.Conflict("This order has already been reviewed.");

        // An operator may switch the plan. Without an override the order's own plan is used, and a
        // code that matches no plan stops the review.
        var code = (input.PlanCode ?? order.PlanCode ?? "").Trim().ToLowerInvariant();
        var plan = await _db.Plans.AsNoTracking().FirstOrDefaultAsync(p => p.Code == code, ct);
        if (plan is null) return Error.Validation($"Unknown plan '{code}'.");
        // A discount was priced for the original plan, so a discounted order cannot be moved to
        // another plan.
        if (order.DiscountAmount > 0 && !string.Equals(plan.Code, order.PlanCode, StringComparison.OrdinalIgnoreCase))
            return Error.Validation("This order used an offer code on the plan it was placed for. Reject it and ask for a new order to change the plan.");

        var now = DateTimeOffset.UtcNow;
        order.Status = PaymentVerificationStatus.Verified;
        order.ReviewedByUserId = actorUserId;
        order.ReviewedAtUtc = now;
        order.PlanCode = plan.Code;

        // The redemption is charged now, against the money that arrived, and in
        // the same transaction as the outcome it sits next to.
        await _coupons.SettleForLicenceOrderAsync(order.Id, true, ct);

        // Sold through an affiliate link: the partner earns, now that the money
        // is here.
        var ref_ = await _db.CouponRedemptions.AsNoTracking()
            .Where(r => r.DesktopLicensePaymentId == order.Id && r.Status != CouponRedemptionStatus.Reversed)
            .Join(_db.Coupons.AsNoTracking(), r => r.CouponId, c => c.Id, (r, c) => c.AffiliateId)
            .FirstOrDefaultAsync(ct);
        if (ref_ is { } affiliate)
            await _affiliates.AccrueForLicenceOrderAsync(order.Id, affiliate, order.Amount, order.CurrencyCode, ct);

        // What is bought decides what cap the key carries. It was recorded at
        // order time, so the key is for that product.
        var devices = order.Product == "mobile" ? 0 : Math.Max(1, plan.DesktopDevices);
        var mobile = order.Product == "desktop" ? 0 : Math.Max(1, plan.MobileDevices);

        var result = await _licenses.IssueAsync(new IssueDesktopLicenseInput(
            CustomerName: order.CustomerName ?? "Cytanex customer",
            CustomerPhone: order.CustomerPhone,
            CustomerEmail: order.CustomerEmail,
            order.Reference,
            Notes: $"Bought in the app · {ProductName(order.Product)} · {order.MethodLabel} {order.Reference}",
            PlanCode: plan.Code,
            MaxDevices: input.MaxDevices ?? devices,
            Entitlements: order.WithCloudSync ? new[] { "cloudSync", "cloudBackup" } : [],
            ExpiresAtUtc: order.WithCloudSync ? now.AddYears(1) : null,
            CloudServicesUntilUtc: null,
            MaxMobileDevices: input.MaxMobileDevices ?? mobile), order, ct);

        if (result.IsFailure) return result.Error;

        return Result.Success((order, plan, result.Value!, now));
    }

    public Task<Result<DesktopPaymentDto>> RejectAsync(Guid paymentId, string reason, Guid actorUserId, CancellationToken ct)
        => ReviewingAsync(paymentId, c => RejectCoreAsync(paymentId, reason, actorUserId, c), ct);

    /// <summary>Runs under <see cref="ReviewingAsync{T}"/>'s transaction and lock.</summary>
    private async Task<Result<DesktopPaymentDto>> RejectCoreAsync(Guid paymentId, string reason, Guid actorUserId, CancellationToken ct)
    {
        // A rejection needs a reason, because the customer is shown it when they claim.
        if (string.IsNullOrWhiteSpace(reason)) return Error.Validation("Say why, so the customer knows what to fix.");

        var order = await _db.DesktopLicensePayments.FirstOrDefaultAsync(p => p.Id == paymentId, ct);
        if (order is null) return Error.NotFound("Order not found.");
        if (order.Status != PaymentVerificationStatus.Submitted)
            return Error.Conflict("This order has already been reviewed.");

        order.Status = PaymentVerificationStatus.Rejected;
        order.RejectionReason = reason.Trim();
        order.ReviewedByUserId = actorUserId;
        order.ReviewedAtUtc = DateTimeOffset.UtcNow;
        // The redemption is released before the save, so it is saved together with the rejection.
        await _coupons.SettleForLicenceOrderAsync(order.Id, false, ct);
        await _db.SaveChangesAsync(ct);

        await _conversions.TrackAsync(new ConversionEvent(
            "PaymentRejected", $"rejected.desktop.{order.Id:N}", order.ReviewedAtUtc.Value, Subject(order),
            order.Amount, order.CurrencyCode, Props(order)), ct);

        return Result.Success(ToDto(order, null));
    }

    // --- refund ----------------------------------------------------------

    public Task<Result<RefundedDesktopOrderDto>> RefundAsync(
        Guid paymentId, RefundDesktopOrderInput input, Guid actorUserId, CancellationToken ct)
        => ReviewingAsync(paymentId, c => RefundCoreAsync(paymentId, input, actorUserId, c), ct);

    /// <summary>
    /// Puts the money back and takes away what it bought, under the lock on the
    /// original payment row: that is what stops two refunds of the same payment
    /// from both passing the has-this-been-refunded-enough check.
    /// </summary>
    private async Task<Result<RefundedDesktopOrderDto>> RefundCoreAsync(
        Guid paymentId, RefundDesktopOrderInput input, Guid actorUserId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Reason)) return Error.Validation("Say why the money is going back — it is recorded on the refund.");

        var original = await _db.DesktopLicensePayments.FirstOrDefaultAsync(p => p.Id == paymentId, ct);
        if (original is null) return Error.NotFound("Payment not found.");
        if (original.Purpose == DesktopPaymentPurpose.Refund) return Error.Validation("That row is itself a refund.");
        if (original.Status != PaymentVerificationStatus.Verified)
            return Error.Conflict("Only a verified payment can be refunded.");
        // A complimentary row recorded no charge, so nothing can be returned on it.
        if (original.IsComplimentary) return Error.Validation("Nothing was charged on this one, so there is nothing to return.");

        var alreadyRefunded = await _db.DesktopLicensePayments
            .Where(p => p.RefundsPaymentId == original.Id).SumAsync(p => (decimal?)p.Amount, ct) ?? 0;
        // Earlier refunds are stored as negative amounts, so adding them shrinks what is left.
        // 1000 paid with -300 already returned leaves 700.
        var remaining = original.Amount + alreadyRefunded;
        // Counted under the same lock as the sum, so the suffix below cannot be handed out twice.
        // With no earlier refunds the reference is "X-refund", after one it is "X-refund-2", after
        // two "X-refund-3".
        var refundsSoFar = await _db.DesktopLicensePayments
            .CountAsync(p => p.RefundsPaymentId == original.Id, ct);

        if (remaining <= 0) return Error.Conflict("This payment has already been refunded in full.");

        // With no amount given, whatever is left is returned.
        var amount = input.Amount ?? remaining;
        if (amount <= 0) return Error.Validation("Enter how much to return.");
        if (amount > remaining)
            return Error.Validation($"Only {remaining:N2} {original.CurrencyCode} is left to return on this payment.");

        var now = DateTimeOffset.UtcNow;
        var reason = input.Reason.Trim();
        var refund = new DesktopLicensePayment
        {
            LicenseId = original.LicenseId,
            Purpose = DesktopPaymentPurpose.Refund,
            Status = PaymentVerificationStatus.Verified,
            Method = original.Method,
            MethodLabel = original.MethodLabel,
            Amount = -amount,
            CurrencyCode = original.CurrencyCode,
            Product = original.Product,
            PlanCode = original.PlanCode,
            WithCloudSync = false,
            CustomerName = original.CustomerName,
            CustomerPhone = original.CustomerPhone,
            CustomerEmail = original.CustomerEmail,
            RefundsPaymentId = original.Id,
            RefundReason = reason,
            // A second refund of the same payment needs its own money id, so
            // the unique index keeps meaning one payment rather than blocking
            // every refund after the first.
            Reference = string.IsNullOrEmpty(original.Reference) ? null :
                refundsSoFar == 0 ? $"{original.Reference}-refund" : $"{original.Reference}-refund-{refundsSoFar + 1}",
            SubmittedAtUtc = now,
            ReviewedAtUtc = now,
            ReviewedByUserId = actorUserId,
        };

        // What the money bought moves together with the money going back.
        //
        // A cloud sync payment gives its months back only when it is refunded
        // in full; any refund of a sale revokes the key.
        DesktopLicense? license = null;
        var note = $"Refunded {amount:N2} {original.CurrencyCode} by operator: {reason}";

        if (original.LicenseId is { } lid)
        {
            if (original.Purpose == DesktopPaymentPurpose.CloudSync)
            {
                license = await _db.DesktopLicenses.Include(l => l.Activations).FirstOrDefaultAsync(l => l.Id == lid, ct);
                if (license is not null)
                {
                    // The months come off only when this refund takes the whole remainder. A
                    // partial refund leaves the cloud end date as it is and only adds the note.
                    if (amount == remaining && original.CloudMonths > 0 && license.CloudServicesUntilUtc is { } until)
                    {
                        // The span is measured from the recorded extension start, so a refund
                        // takes off what the verification added. AddMonths clamps to the month's
                        // last day: 31 Jan plus one month is 28 Feb, so 28 days come off, not 31.
                        // Without a start, the span is counted back from the current end instead.
                        var days = original.CloudExtendedFromUtc is { } from
                            ? from.AddMonths(original.CloudMonths) - from
                            : until - until.AddMonths(-original.CloudMonths);
                        license.CloudServicesUntilUtc = until - days;
                    }

                    license.Notes = string.IsNullOrWhiteSpace(license.Notes) ? note : license.Notes + "\n" + note;
                }
            }
            else
            {
                license = await _db.DesktopLicenses.Include(l => l.Activations).FirstOrDefaultAsync(l => l.Id == lid, ct);
                if (license is not null)
                {
                    // Only seats still active are closed, so an earlier deactivation keeps its own
                    // time and reason.
                    foreach (var seat in license.Activations.Where(a => a.IsActive))
                    {
                        seat.DeactivatedAtUtc = now;
                        seat.DeactivationReason = "License refunded: " + reason;
                    }

                    // Any refund of a sale revokes the key, even a partial one.
                    license.Status = DesktopLicenseStatus.Revoked;
                    license.RevokedAtUtc = now;
                    license.RevocationReason = "Refunded: " + reason;
                    license.Notes = string.IsNullOrWhiteSpace(license.Notes) ? note : license.Notes + "\n" + note;
                }
            }
        }

        _db.DesktopLicensePayments.Add(refund);

        // Not run in parallel with the order updates: the transaction belongs
        // to the context, and this is always inside ReviewingAsync anyway.
        await _affiliates.ReverseForLicenceOrderAsync(original.Id, ct);

        await _db.SaveChangesAsync(ct);

        // Dropped after the save, so the cache refills from the committed state.
        if (license?.OwnerUserId is { } owner) await _entitlements.InvalidateAsync(owner, ct);

        var restated = license is null ? null : await _licenses.GetAsync(license.Id, ct);
        return Result.Success(new RefundedDesktopOrderDto(
            ToDto(refund, license?.CustomerName),
            ToDto(original, license?.CustomerName),
            restated?.IsSuccess == true ? restated.Value : null));
    }

    /// <summary>
    /// Records a payment an operator took outside the storefront against a sold
    /// key, optionally extending its cloud sync.
    /// </summary>
    public async Task<Result<DesktopLicenseDto>> RecordPaymentAsync(
        Guid licenseId, RecordDesktopPaymentInput input, Guid actorUserId, CancellationToken ct)
    {
        var invalid = input.Payment.Validate();
        if (invalid is not null) return Error.Validation(invalid);

        if (await _licenses.ReferenceUsedAsync(input.Payment, ct))
            return Error.Conflict("This transaction / receipt number has already been recorded.");

        // The extension must be between 0 and 60 months. Zero records the payment only.
        if (input.ExtendCloudMonths is < 0 or > 60) return Error.Validation("Extend cloud sync by 0 to 60 months.");

        var license = await _db.DesktopLicenses.Include(l => l.Activations).FirstOrDefaultAsync(l => l.Id == licenseId, ct);
        if (license is null) return Error.NotFound("License not found.");
        if (license.Kind != DesktopLicenseKind.Key) return Error.Validation("Trials and subscription computers are paid for through the subscription.");

        DateTimeOffset? cloudFrom = null;

        if (input.ExtendCloudMonths > 0)
        {
            // The extension starts from the later of now and the current end. A key with 10 days
            // left that is extended by 3 months ends 3 months after those 10 days.
            var from = license.CloudServicesUntilUtc is { } until && until > DateTimeOffset.UtcNow ? until : DateTimeOffset.UtcNow;
            cloudFrom = from;
            license.CloudServicesUntilUtc = from.AddMonths(input.ExtendCloudMonths);
            license.Entitlements = license.Entitlements.Union(["cloudSync", "cloudBackup"]).OrderBy(e => e).ToList();
        }

        var record = DesktopLicenseService.RecordedPayment(license.Id, input.Payment, input.Purpose, license.PlanCode);
        record.ReviewedByUserId = actorUserId;
        // What the amount was for, so it can be taken back off when the money
        // comes back.
        record.CloudMonths = input.ExtendCloudMonths;
        // Kept so a full refund can take exactly these months back off.
        record.CloudExtendedFromUtc = cloudFrom;

        record.WithCloudSync = input.ExtendCloudMonths > 0;

        _db.DesktopLicensePayments.Add(record);
        await _db.SaveChangesAsync(ct);

        if (license.OwnerUserId is { } owner) await _entitlements.InvalidateAsync(owner, ct);

        return Result.Success(DesktopLicenseService.ToDto(license));
    }

    // --- the licence's own account ----------------------------------------

    // The yearly price pro-rated by month, rounded to a whole amount.
    public static decimal CloudSyncPrice(decimal yearly, int months)
        => months == 12 ? yearly : decimal.Round(yearly * months / 12, 0, MidpointRounding.AwayFromZero);

    public async Task<LifetimeCloudSyncDto?> MyCloudSyncAsync(Guid userId, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var licence = await OwnedKeyAsync(userId, now, ct);
        if (licence is null) return null;

        // A plan that is missing or has no yearly price gives an empty list of terms, so no cloud
        // sync can be offered.
        var plan = await _db.Plans.AsNoTracking().FirstOrDefaultAsync(p => p.Code == licence.PlanCode, ct);
        var yearly = plan?.PriceDesktopCloudYearly ?? 0;

        // The cloud sync order still waiting on review, if any.
        var pending = await _db.DesktopLicensePayments.AsNoTracking()
            .Where(p => p.LicenseId == licence.Id && p.Purpose == DesktopPaymentPurpose.CloudSync
                        && p.Status == PaymentVerificationStatus.Submitted)
            .OrderByDescending(p => p.SubmittedAtUtc)
            .Select(p => new LifetimeCloudSyncPendingDto(p.Id, p.Amount, p.CloudMonths, p.Reference, p.SubmittedAtUtc))
            .FirstOrDefaultAsync(ct);

        return new LifetimeCloudSyncDto(
            licence.Id, licence.PlanCode, plan?.Name ?? licence.PlanCode,
            licence.MaxDevices, licence.MaxMobileDevices,
            licence.Activations.Count(a => a.IsActive && a.Platform != "android"),
            licence.Activations.Count(a => a.IsActive && a.Platform == "android"),
            // What the key has now.
            LifetimeCloud.IsOn(licence.Entitlements, licence.CloudServicesUntilUtc, now),
            licence.CloudServicesUntilUtc,
            plan?.CurrencyCode ?? "BDT",
            yearly <= 0 ? [] : [.. CloudSyncTerms.Select(m => new LifetimeCloudSyncTermDto(m, CloudSyncPrice(yearly, m)))],
            pending);
    }

    /// <summary>
    /// Orders more cloud sync for the customer's own Lifetime key. Only one
    /// such order may wait on review at a time.
    /// </summary>
    public Task<Result<DesktopOrderPlacedDto>> PlaceCloudSyncOrderAsync(
        Guid userId, CloudSyncOrderInput input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => PlaceCloudSyncOrderCoreAsync(userId, input, token), ct);

    /// <summary>Runs inside <see cref="PlaceCloudSyncOrderAsync"/>'s transaction.</summary>
    private async Task<Result<DesktopOrderPlacedDto>> PlaceCloudSyncOrderCoreAsync(
        Guid userId, CloudSyncOrderInput input, CancellationToken ct)
    {
        // Only the listed terms can be bought, so the pro-rated price is always one the storefront
        // showed.
        if (!CloudSyncTerms.Contains(input.Months))
            return Error.Validation("Choose 1, 3, 6 or 12 months.");
        if (string.IsNullOrWhiteSpace(input.TrxId))
            return Error.Validation("Enter the transaction ID of your payment.");

        var now = DateTimeOffset.UtcNow;
        var licence = await OwnedKeyAsync(userId, now, ct);
        if (licence is null) return Error.NotFound("No Lifetime licence is connected to this account.");

        // Orders for the same key queue here, so two cannot both pass the
        // pending check below.
        await UnitOfWork.LockDocumentAsync(_db, "desktop-licence-order", licence.Id, ct);

        var plan = await _db.Plans.AsNoTracking().FirstOrDefaultAsync(p => p.Code == licence.PlanCode, ct);
        if (plan is null || plan.PriceDesktopCloudYearly <= 0)
            return Error.Validation("Cloud sync is not sold on this plan. Please contact Cytanex support.");

        var method = await _methods.ResolveAsync(input.MethodId, ct);
        if (method is null) return Error.Validation("Choose how you paid.");

        var trx = input.TrxId.Trim().ToUpperInvariant();
        // A refused order did not account for the money, so that transaction
        // ID may be reused; everything else counts as taken.
        var used = await _db.DesktopLicensePayments.AnyAsync(p =>
            p.Reference == trx && p.Status != PaymentVerificationStatus.Rejected, ct);
        if (!used)
            used = await _db.SubscriptionPayments.AnyAsync(p =>
                p.TrxId == trx && p.Status != PaymentVerificationStatus.Rejected, ct);
        if (used) return Error.Conflict("This transaction ID has already been used.");

        // Checked only after the lock, so two orders for one key cannot both see no pending order.
        if (await _db.DesktopLicensePayments.AnyAsync(p =>
                p.LicenseId == licence.Id && p.Purpose == DesktopPaymentPurpose.CloudSync &&
                p.Status == PaymentVerificationStatus.Submitted, ct))
            return Error.Conflict("Your last cloud sync payment is still being checked. " +
                                  "It will be on as soon as we confirm it.");

        var order = new DesktopLicensePayment
        {
            LicenseId = licence.Id,
            Purpose = DesktopPaymentPurpose.CloudSync,
            Status = PaymentVerificationStatus.Submitted,
            Method = method.Id,
            MethodLabel = method.Label,
            Amount = CloudSyncPrice(plan.PriceDesktopCloudYearly, input.Months),
            CurrencyCode = plan.CurrencyCode,
            CloudMonths = input.Months,
            Reference = trx,
            SenderNumber = DesktopLicenseService.Blank(input.SenderNumber),
            PlanCode = plan.Code,
            Product = DesktopProducts.Of(licence.MaxDevices, licence.MaxMobileDevices),
            WithCloudSync = true,
            CustomerName = licence.CustomerName,
            CustomerPhone = licence.CustomerPhone,
            CustomerEmail = licence.CustomerEmail,
            Note = DesktopLicenseService.Blank(input.Note),
            SubmittedAtUtc = now,
        };
        _db.DesktopLicensePayments.Add(order);

        // Same money id on a colliding submission as anywhere else here.
        try
        {
            // A clash on the unique reference index means another order took this money ID between
            // the check and the save.
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            return Error.Conflict("This transaction ID has already been used.");
        }

        return Result.Success(new DesktopOrderPlacedDto(order.Id, order.Amount, order.CurrencyCode));
    }

    /// <summary>The customer's own Lifetime key.</summary>
    private Task<DesktopLicense?> OwnedKeyAsync(Guid userId, DateTimeOffset now, CancellationToken ct)
        => _db.DesktopLicenses.AsNoTracking().Include(l => l.Activations)
            .Where(l => l.OwnerUserId == userId && l.Kind == DesktopLicenseKind.Key &&
                        l.Status == DesktopLicenseStatus.Active &&
                        (l.ExpiresAtUtc == null || l.ExpiresAtUtc > now))
            // A key without a cloud end first, then the one whose cloud runs
            // longest, then the newest.
            .OrderByDescending(l => l.CloudServicesUntilUtc == null ? DateTimeOffset.MaxValue : l.CloudServicesUntilUtc)
            .ThenByDescending(l => l.CreatedAtUtc)
            .FirstOrDefaultAsync(ct);

    /// <summary>A cloud sync payment extends an issued key, so it cannot have a license of its own.</summary>
    private async Task<Result<VerifiedDesktopOrderDto>> VerifyCloudSyncCoreAsync(Guid paymentId, Guid actorUserId, CancellationToken ct)
    {
        var order = await _db.DesktopLicensePayments.FirstOrDefaultAsync(p => p.Id == paymentId, ct);
        if (order is null) return Error.NotFound("Order not found.");
        if (order.Status != PaymentVerificationStatus.Submitted)
            return Error.Conflict("This order has already been reviewed.");
        // A cloud sync payment must name its key and a term.
        if (order.LicenseId is not { } lid || order.CloudMonths <= 0)
            return Error.Validation("This payment is not for a licence's cloud sync.");

        var license = await _db.DesktopLicenses.Include(l => l.Activations).FirstOrDefaultAsync(l => l.Id == lid, ct);
        if (license is null) return Error.NotFound("License not found.");

        var now = DateTimeOffset.UtcNow;

        // The start is kept so that a refund can take the same months back off.
        var from = license.CloudServicesUntilUtc is { } until && until > now ? until : now;
        license.CloudServicesUntilUtc = from.AddMonths(order.CloudMonths);
        order.CloudExtendedFromUtc = from;

        // The key is given the cloud entitlements outright.
        license.Entitlements = license.Entitlements.Union(["cloudSync", "cloudBackup"]).OrderBy(e => e).ToList();

        order.Status = PaymentVerificationStatus.Verified;
        order.ReviewedByUserId = actorUserId;
        order.ReviewedAtUtc = now;

        await _db.SaveChangesAsync(ct);

        return Result.Success(new VerifiedDesktopOrderDto(ToDto(order, license.CustomerName), "", DesktopLicenseService.ToDto(license)));
    }

    private static DesktopPaymentDto ToDto(DesktopLicensePayment p, string? licenseCustomer) => new(
        p.Id, p.LicenseId, licenseCustomer,
        p.Purpose, p.Status,
        p.Method, p.MethodLabel, p.Amount, p.CurrencyCode, p.Reference, p.SenderNumber, p.Note,
        p.PlanCode, p.WithCloudSync, p.CustomerName, p.CustomerPhone, p.CustomerEmail,
        p.SubmittedAtUtc, p.ReviewedAtUtc, p.RejectionReason, p.IsComplimentary,
        p.Product, p.RefundsPaymentId, p.RefundReason,
        // Not computed here: whether the money came back is a fact about other
        // rows.
        IsRefunded: false,
        CouponCode: p.CouponCode,
        DiscountAmount: p.DiscountAmount,
        CloudMonths: p.CloudMonths);

    /// <summary>The buyer, as the attribution layer sees them.</summary>
    private static ConversionSubject Subject(DesktopLicensePayment o)
    {
        var t = o.AttributionJson is null ? null : JsonSerializer.Deserialize<DesktopOrderTracking>(o.AttributionJson);
        return new ConversionSubject(
            UserId: null,
            Email: o.CustomerEmail,
            Phone: o.CustomerPhone,
            Fbp: t?.Fbp, Fbc: t?.Fbc, UserAgent: t?.UserAgent, IpAddress: t?.IpAddress, SourceUrl: t?.SourceUrl,
            GaClientId: t?.GaClientId);
    }

    private static Dictionary<string, string> Props(DesktopLicensePayment o) => new()
    {
        ["content_name"] = ProductName(o.Product) + " " + o.PlanCode,
        ["content_type"] = o.Product == "desktop" ? "desktop_license" : $"{o.Product}_license",
        ["content_ids"] = o.Product switch
        {
            "mobile" => CatalogIds.Mobile(o.PlanCode ?? ""),
            "combo" => CatalogIds.Combo(o.PlanCode ?? ""),
            _ => CatalogIds.Desktop(o.PlanCode ?? ""),
        },
        ["billing_cycle"] = o.WithCloudSync ? "lifetime+cloud" : "lifetime",
        ["payment_provider"] = o.MethodLabel,
    };

    /// <summary>
    /// Any other product is priced as desktop. PlaceOrderAsync accepts only known products before
    /// it gets here.
    /// </summary>
    internal static decimal PriceOf(Plan plan, string product) => product switch
    {
        "mobile" => plan.PriceMobileLifetime,
        "combo" => plan.PriceComboLifetime,
        _ => plan.PriceDesktopLifetime,
    };

    private static string ProductName(string product) => product switch
    {
        "mobile" => "Phone app",
        "combo" => "Desktop + phone combo",
        _ => "Desktop",
    };

    /// <summary>
    /// Stored as upper-case hex of SHA-256, always 64 characters. The claim check compares against
    /// this same form.
    /// </summary>
    private static string Hash(string secret)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(secret)));

    /// <summary>Two hashes, compared without the early exit a plain string
    /// comparison has.</summary>
    private static bool FixedEquals(string a, string b)
        => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(a), System.Text.Encoding.ASCII.GetBytes(b));
}
