/*
 * Serves a business's login-free public endpoints: the shop profile, an invoice opened by its
 * token, a balance lookup by phone, a warranty search, and the storefront order form with its
 * preview. Each public method first resolves the business through ResolveAsync, which reads across
 * tenants, checks the owner's plan feature and reads the public setting flags; a null result
 * becomes not_found. Once the business is known, the method opens TenantOverride.Begin so that
 * later queries run scoped to that tenant. PlaceOrderAsync and CheckCouponAsync validate input the
 * same way and share PriceLinesAsync and ShortagesAsync. PlaceOrderAsync does its stock lock,
 * pricing, stock check, coupon evaluation and insert inside one InTransactionAsync call, then
 * sends a push after it returns.
 */
using System.Text.RegularExpressions;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PublicService(
    AppDbContext db,
    IEntitlementService entitlements,
    BusinessPlatform.Application.Sales.ISalesService sales,
    BusinessPlatform.Application.Tenancy.ISettingsService settings,
    BusinessPlatform.Application.Abstractions.INumberingService numbering,
    IPublicLinkTokens tokens,
    BusinessPlatform.Application.Notifications.IPushSender push) : IPublicService
{
    private readonly AppDbContext _db = db;

    // Customer portal. Every method here is callable with NO login: the slug is the business identifier and the
    // invoice token is the customer's secret.

    /// <summary>Lowercase letters, digits and hyphens, and it must start and end with a letter or digit.</summary>
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,58}[a-z0-9])?$")]
    private static partial Regex SlugPattern();

    /// <summary>
    /// A null slug returns false instead of reaching the regex. The pattern accepts 1 to 60
    /// characters, so "a" and "my-shop" match, while "-shop", "shop-" and "Shop" do not.
    /// </summary>
    public static bool IsValidSlug(string slug) =>
        slug is not null && SlugPattern().IsMatch(slug);

    // Slug → business takes one cross-tenant lookup (a visitor has no tenant until the slug is resolved); once the
    // tenant is known the customer-facing data runs WITH isolation on (TenantOverride.Begin).
    private async Task<Shop?> ResolveAsync(string slug, Guid? businessId, string feature, CancellationToken ct)
    {
        // When businessId is given it decides the lookup and the slug is ignored. Query filters
        // are bypassed because a visitor has no tenant yet, so the active and not-deleted checks
        // are applied explicitly, and a disabled business looks the same as a missing one.
        var shop = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => businessId != null ? b.Id == businessId : b.PublicSlug == slug)
            .Where(b => b.IsActive && !b.IsDeleted)
            .Select(b => new { b.Id, b.OwnerUserId, b.Name, b.PublicSlug, b.LogoUrl, b.Phone, b.AddressLine, b.City, b.District, b.Thana, b.Area })
            .FirstOrDefaultAsync(ct);
        if (shop is null) return null;

        // The plan that pays for the shop is its owner's, so the feature is read off the owner.
        if (!await entitlements.HasFeatureAsync(shop.OwnerUserId, feature, ct)) return null;

        // Only the allow-listed public keys are read, across the tenant filter (a visitor has no tenant yet).
        var bag = await _db.BusinessSettings.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.BusinessId == shop.Id && Keys.All.Contains(s.Key))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        // Flags are written as "true"/"false"; a missing key reads as off.
        bool On(string key) => bag.TryGetValue(key, out var v) && bool.TryParse(v, out var on) && on;
        // Blank or whitespace-only values count as unset, so a `??` fallback still applies. For
        // example, an empty store brand colour falls through to print.brandColor.
        string? Str(string key) => bag.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        // StoreOrdering is on only when StoreEnabled is also on. PublicSlug falls back to the slug
        // passed in, which is empty on the invoice path.
        return new Shop(shop.Id, shop.OwnerUserId, new PublicShopDto(
            shop.PublicSlug ?? slug, shop.Name, shop.LogoUrl, shop.Phone, shop.AddressLine, shop.City,
            On(Keys.DueCheck), On(Keys.WarrantyCheck), On(Keys.StoreEnabled), On(Keys.StoreEnabled) && On(Keys.StoreOrdering),
            Str(Keys.StoreHeadline), Str(Keys.StoreBrandColor) ?? Str("print.brandColor"),
            Str(Keys.StoreHeroImage), Str(Keys.StoreHeroTitle), Str(Keys.StoreThemeFont), Str(Keys.StoreCardStyle),
            shop.District, shop.Thana, shop.Area));
    }

    // GET /api/public/invoice/{token} — the token names the invoice, and the invoice names its business, so this
    // needs no slug resolution.
    public async Task<Result<PublicInvoicePage>> InvoiceAsync(string token, CancellationToken ct)
    {
        // An unreadable token returns the same not_found as an invoice that does not exist.
        if (!tokens.TryReadInvoice(token, out var invoiceId)) return Error.NotFound("not_found");
        // This cross-tenant read fetches only the invoice's business id. The nullable cast makes a
        // missing invoice come back as null rather than an empty Guid.
        var businessId = await _db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(i => i.Id == invoiceId).Select(i => (Guid?)i.BusinessId).FirstOrDefaultAsync(ct);
        if (businessId is null) return Error.NotFound("not_found");
        // The empty slug is ignored because businessId drives the lookup. The owner's plan must
        // include customer_links.
        var shop = await ResolveAsync("", businessId, "customer_links", ct);
        if (shop is null) return Error.NotFound("not_found");

        using var _ = TenantOverride.Begin(shop.Id);
        var inv = await _db.SalesInvoices.AsNoTracking().Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        // A draft was never issued, so its link shows nothing.
        if (inv is null || inv.Status == DocumentStatus.Draft) return Error.NotFound("not_found");
        // The party may be missing, in which case the name, phone and address on the page are
        // null.
        var party = await _db.PartiesForDocuments.AsNoTracking().Where(p => p.Id == inv.PartyId)
            .Select(p => new { p.Name, p.Phone, p.AddressLine, p.City }).FirstOrDefaultAsync(ct);
        var productIds = inv.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Query filters are bypassed here, so the explicit BusinessId condition is what keeps
        // product lookups within this shop.
        var products = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.BusinessId == shop.Id && productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.WarrantyUnit, p.WarrantyDuration }).ToDictionaryAsync(p => p.Id, ct);
        var variantNames = await VariantLineNames.LoadAsync(_db, inv.Lines.Select(l => l.VariantId), ct);
        var symbols = await UnitSymbolLookup.LoadAsync(_db, inv.Lines.Select(l => l.UnitId), ct);
        // Each invoice line maps to the latest warranty EndDate among its records; a line with no
        // records gets the default value.
        var warrantyEnds = await _db.WarrantyRecords.AsNoTracking().Where(w => w.SalesInvoiceId == inv.Id)
            .GroupBy(w => w.SalesInvoiceLineId).Select(g => new { g.Key, End = g.Max(x => x.EndDate) })
            .ToDictionaryAsync(x => x.Key, x => x.End, ct);
        var branch = inv.BranchId is { } bid
            ? await _db.Branches.AsNoTracking().Where(b => b.Id == bid).Select(b => new { b.Name, b.AddressLine, b.Phone }).FirstOrDefaultAsync(ct)
            : null;
        // Lines are shown in LineNo order. A line whose product was not found shows an empty name
        // and no warranty.
        var lines = inv.Lines.OrderBy(l => l.LineNo).Select(l =>
        {
            var p = products.GetValueOrDefault(l.ProductId);
            return new PublicInvoiceLineDto(VariantLineNames.Compose(p?.Name ?? "", l.VariantId, variantNames), l.Qty,
                symbols.GetValueOrDefault(l.UnitId, ""), l.Rate, l.DiscountAmount, l.TaxRate,
                p?.WarrantyUnit ?? Domain.Enums.WarrantyUnit.None, p?.WarrantyDuration ?? 0, warrantyEnds.GetValueOrDefault(l.Id));
        }).ToList();
        var invoice = new PublicInvoiceDto(inv.Number, inv.Date, inv.CreatedAtUtc, inv.Status, party?.Name, party?.Phone, lines,
            inv.SubTotal, inv.DiscountTotal, inv.TaxTotal, inv.ChargesTotal, inv.ChargesLabel ?? "", inv.RoundOff, inv.GrandTotal,
            inv.PaidAmount, inv.RewardRedeemed, inv.ReturnedTotal, inv.ReturnSettled, inv.CouponCode, inv.CouponDiscount, inv.Notes,
            branch?.Name, branch?.AddressLine, branch?.Phone,
            BusinessPlatform.Application.Parties.PartyContact.Address(party?.AddressLine, party?.City), inv.CreditApplied);
        return Result.Success(new PublicInvoicePage(shop.Dto, invoice, await settings.GetPrintSettingsAsync(ct)));
    }

    public async Task<Result<PublicShopDto>> ShopAsync(string slug, CancellationToken ct)
    {
        // Either plan feature is enough: customer_links is tried first, then online_store.
        var shop = await ResolveAsync(slug, null, "customer_links", ct)
                   ?? await ResolveAsync(slug, null, "online_store", ct);
        // Even with an entitled plan, a shop with due check, warranty check and store all switched
        // off is reported as not_found.
        if (shop is null || (!shop.Dto.DueCheck && !shop.Dto.WarrantyCheck && !shop.Dto.Store))
            return Error.NotFound("not_found");
        return Result.Success(shop.Dto);
    }

    // GET /api/public/due — the customer's balance due by phone: a masked name, the total and the last payment date only.
    public async Task<Result<PublicDueResult>> DueCheckAsync(string slug, string phone, CancellationToken ct)
    {
        var shop = await ResolveAsync(slug, null, "customer_links", ct);
        if (shop is null || !shop.Dto.DueCheck) return Error.NotFound("not_found");

        // A phone that cannot be normalised is a validation error, which is distinct from the
        // shop's not_found.
        var local = PhoneMatch.Local(phone);
        if (local is null) return Error.Validation("bad_phone");

        using var _ = TenantOverride.Begin(shop.Id);
        var matches = await PhoneMatch.PartiesAsync(_db, local, false, ct);
        // No matching customer is still a success, with Found false and a zero balance.
        if (matches.Count == 0) return Result.Success(new PublicDueResult(false, null, 0m, null));

        var ids = matches.Select(m => m.Id).ToList();
        // The date of the latest incoming, non-cancelled payment across all matched parties. The
        // nullable projection makes no payments yield null instead of throwing.
        var last = await _db.Payments.AsNoTracking()
            .Where(p => p.PartyId != null && ids.Contains(p.PartyId.Value) && p.Direction == Domain.Enums.PaymentDirection.In
                        && p.Status != DocumentStatus.Cancelled)
            .MaxAsync(p => (DateOnly?)p.Date, ct);

        // The masked name comes from the first match only, but balances are summed over every
        // match. For example, 100.004 and 50 give 150.00.
        return Result.Success(new PublicDueResult(true, MaskName(matches[0].Name),
            Math.Round(matches.Sum(m => m.Balance), 2), last));
    }

    // GET /api/public/warranty — search the business's stock units by serial or product name; at most the first 3 matches.
    public async Task<Result<PublicWarrantyResult>> WarrantyCheckAsync(string slug, string? query, CancellationToken ct)
    {
        var shop = await ResolveAsync(slug, null, "customer_links", ct);
        if (shop is null || !shop.Dto.WarrantyCheck) return Error.NotFound("not_found");

        var q = query?.Trim();
        // An empty query gives an empty list rather than an error, and a longer one is cut to its
        // first 200 characters.
        if (string.IsNullOrEmpty(q)) return Result.Success(new PublicWarrantyResult([]));
        if (q.Length > 200) q = q[..200];

        using var _ = TenantOverride.Begin(shop.Id);
        var today = (await BusinessClock.TodayAsync(_db, ct)).Item1;
        // A hit is either an exact serial match or a product name containing the query. Hits on
        // cancelled invoices are excluded, and the newest warranties come first.
        var hits = await (
                from w in _db.WarrantyRecords.AsNoTracking()
                join p in _db.Products.AsNoTracking().IgnoreQueryFilters() on w.ProductId equals p.Id
                join i in _db.SalesInvoices.AsNoTracking() on w.SalesInvoiceId equals i.Id
                where i.Status != DocumentStatus.Cancelled
                      && (w.Serial == q || p.Name.Contains(q))
                orderby w.StartAtUtc descending
                select new { p.Name, w.Serial, w.StartDate, w.EndDate, w.Unit, i.Number })
            .Take(3)
            .ToListAsync(ct);

        // Lifetime warranties are always valid. Any other warranty is valid only when its EndDate
        // is today or later, so a missing EndDate reads as expired.
        var items = hits.Select(h => new PublicWarrantyItem(
            h.Name, h.Serial ?? "", h.StartDate, h.EndDate, h.Unit == Domain.Enums.WarrantyUnit.Lifetime,
            h.Unit == Domain.Enums.WarrantyUnit.Lifetime || (h.EndDate is { } end && end >= today), h.Number)).ToList();
        return Result.Success(new PublicWarrantyResult(items));
    }

    // GET /api/public/store — the online shop catalogue with live sale-branch stock, paginated.
    private const int StorePageSize = 24;

    // POST /api/public/order-request — the customer's order request: captured as a pending storefront order, linked to
    // the party, for the shop's staff to accept and fulfil. The response carries the order number, total and line count.
    public async Task<Result<PublicOrderResult>> PlaceOrderAsync(string slug, PublicOrderInput input, CancellationToken ct)
    {
        var shop = await ResolveAsync(slug, null, "online_store", ct);
        if (shop is null || !shop.Dto.StoreOrdering) return Error.NotFound("not_found");

        var local = PhoneMatch.Local(input.Phone);
        if (local is null) return Error.Validation("bad_phone");
        // An order must have 1 to 50 lines, each with a quantity greater than 0 and at most 99999.
        if (input.Lines is not { Count: > 0 } || input.Lines.Count > 50) return Error.Validation("empty_order");
        if (input.Lines.Any(l => l.Qty <= 0m || l.Qty > 99999m)) return Error.Validation("bad_qty");
        var note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();
        if (note is { Length: > 500 }) note = note[..500];
        var address = string.IsNullOrWhiteSpace(input.Address) ? null : input.Address.Trim();
        if (address is { Length: > 300 }) address = address[..300];
        var couponCode = string.IsNullOrWhiteSpace(input.CouponCode) ? null : CouponRules.Normalize(input.CouponCode);
        // The note and address are silently cut to length, but an over-long coupon code is
        // rejected outright.
        if (couponCode is { Length: > 40 }) return Error.Validation("bad_coupon");

        using var _ = TenantOverride.Begin(shop.Id);
        // A phone matching several parties uses the first one. A phone with no match is refused as
        // not_customer.
        var party = await PhoneMatch.PartiesAsync(_db, local, true, ct) is { Count: > 0 } parties ? parties[0] : null;
        if (party is null) return Error.NotFound("not_customer");

        var placed = await UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // Taken before pricing and the shortage check, so the stock read and the order insert
            // both happen after the lock.
            await StorefrontStock.LockAsync(_db, shop.Id, token);

            var priced = await PriceLinesAsync(input.Lines, token);
            if (priced.IsFailure) return Result.Failure<PublicOrderResult>(priced.Error);
            var (lines, subTotal) = priced.Value;

            // Refuse the order outright when any line is short of stock.
            if ((await ShortagesAsync(lines, token)).Count > 0)
                return Result.Failure<PublicOrderResult>(Error.Conflict("stock_short", null));

            string? coupon = null;
            var couponDiscount = 0m;
            if (couponCode is not null)
            {
                // Any coupon failure is reported only as bad_coupon here, unlike the preview,
                // which returns a specific failure code.
                var applied = await CouponRules.EvaluateAsync(_db, couponCode, subTotal, party.Id, false, true, token);
                if (applied.IsFailure) return Result.Failure<PublicOrderResult>(Error.Validation("bad_coupon"));
                coupon = applied.Value.Item1.Code;
                couponDiscount = applied.Value.Item2;
            }

            var today = (await BusinessClock.TodayAsync(_db, token)).Item1;
            var phone = input.Phone.Trim();
            var now = DateTimeOffset.UtcNow;
            // Total is the subtotal less the coupon discount, so 1500 with a 200 discount gives
            // 1300. Reward points are only flagged for use when the party actually has some.
            var order = new Domain.Sales.StorefrontOrder
            {
                Number = await numbering.NextAsync("WEB", today, token),
                PartyId = party.Id,
                Date = today,
                Status = Domain.Sales.StorefrontOrderStatus.New,
                StatusChangedAtUtc = now,
                Phone = phone.Length <= 32 ? phone : phone[..32],
                Note = note,
                SubTotal = subTotal,
                CouponCode = coupon,
                CouponDiscount = couponDiscount,
                DeliveryAddress = address,
                UseRewardPoints = input.UseRewardPoints && party.RewardPoints > 0,
                Total = subTotal - couponDiscount,
            };
            // Lines are stored sorted by product name, not in the order submitted.
            foreach (var l in lines.OrderBy(x => x.Name))
                order.Lines.Add(new Domain.Sales.StorefrontOrderLine
                {
                    ProductId = l.ProductId, VariantId = l.VariantId,
                    ProductName = l.Name, VariantName = l.VariantName, UnitSymbol = l.UnitSymbol,
                    Qty = l.Qty, Rate = l.Rate, LineTotal = l.LineTotal,
                    SecondaryQty = l.SecondaryQty, SecondaryRate = l.SecondaryRate,
                });
            _db.StorefrontOrders.Add(order);

            // The shop owner's in-app alert, written inside this transaction so it lands atomically with the order;
            // the push goes out best-effort after commit below.
            _db.UserNotifications.Add(new UserNotification
            {
                BusinessId = shop.Id,
                AegisUserId = shop.OwnerUserId,
                Type = Domain.Enums.UserNoticeType.StoreOrder,
                Title = "New online order " + order.Number,
                Body = party.Name + " · " + order.Lines.Count + " item(s) · Tk " + order.Total.ToString("N2"),
                LinkUrl = "/sales/orders",
                CreatedAtUtc = now,
            });

            // One save writes both the order and the owner's notification.
            await _db.SaveChangesAsync(token);
            return Result.Success(new PublicOrderResult(order.Number!, order.Total, order.Lines.Count));
        }, ct);

        if (placed.IsSuccess)
        {
            try
            {
                // Sent with CancellationToken.None so that a client disconnect after commit does
                // not cancel the push.
                await push.SendToUsersAsync([shop.OwnerUserId],
                    new BusinessPlatform.Application.Notifications.PushMessage("New online order " + placed.Value.Number, $"Tk {placed.Value.Total:N2}", "/sales/orders", "store-order"),
                    CancellationToken.None);
            }
            catch (Exception)
            {
                // A failed push never fails an order that is already committed.
            }
        }
        return placed;
    }

    // The order form's preview: prices the lines, reports stock shortages and reward points, and evaluates the coupon
    // without claiming it.
    public async Task<Result<PublicCouponPreview>> CheckCouponAsync(string slug, PublicOrderInput input, CancellationToken ct)
    {
        var shop = await ResolveAsync(slug, null, "online_store", ct);
        if (shop is null || !shop.Dto.StoreOrdering) return Error.NotFound("not_found");

        var local = PhoneMatch.Local(input.Phone);
        if (local is null) return Error.Validation("bad_phone");
        // Same checks as PlaceOrderAsync, but this path reads no note or address and does not
        // check the coupon code's length.
        if (input.Lines is not { Count: > 0 } || input.Lines.Count > 50) return Error.Validation("empty_order");
        if (input.Lines.Any(l => l.Qty <= 0m || l.Qty > 99999m)) return Error.Validation("bad_qty");
        var couponCode = string.IsNullOrWhiteSpace(input.CouponCode) ? null : CouponRules.Normalize(input.CouponCode);

        using var _ = TenantOverride.Begin(shop.Id);
        var party = (await PhoneMatch.PartiesAsync(_db, local, true, ct)).FirstOrDefault();
        if (party is null) return Error.NotFound("not_customer");

        // Runs with no transaction or stock lock, so the shortages are only a snapshot and are
        // reported rather than refusing the preview.
        var priced = await PriceLinesAsync(input.Lines, ct);
        if (priced.IsFailure) return priced.Error;
        var (lines, subTotal) = priced.Value;
        var shortages = await ShortagesAsync(lines, ct);

        var b = await settings.GetAsync(ct);
        var points = b.EnableMembership ? party.RewardPoints : 0;
        // Points count only when membership is enabled, and are valued only at or above the redeem
        // minimum. For example, 250 points at 0.5 with a minimum of 100 give 125.00, while 80
        // points give 0 but are still returned.
        var pointsValue = points > 0 && b.RewardRedeemValue > 0m && points >= b.RewardMinRedeemPoints
            ? Math.Round(points * b.RewardRedeemValue, 2)
            : 0m;
        var masked = MaskName(party.Name);

        // With no coupon, the preview shows an empty code, a zero discount and total equal to
        // subtotal, and is marked valid.
        if (couponCode is null)
            return Result.Success(new PublicCouponPreview("", subTotal, 0m, subTotal, true, null, true, masked, points, pointsValue, shortages));

        var applied = await CouponRules.EvaluateAsync(_db, couponCode, subTotal, party.Id, false, false, ct);
        // A rejected coupon still returns Success, carrying valid=false and the failure code, so
        // the preview never fails because of a coupon.
        if (applied.IsFailure)
            return Result.Success(new PublicCouponPreview(couponCode, subTotal, 0m, subTotal, false,
                CouponRules.FailureCode(applied.Error.Message), true, masked, points, pointsValue, shortages));

        var (coupon, discount) = applied.Value;
        return Result.Success(new PublicCouponPreview(coupon.Code, subTotal, discount, subTotal - discount, true, null, true, masked, points, pointsValue, shortages));
    }

    // For each line short of stock, the most that can still be ordered, given what the other lines already take.
    private async Task<IReadOnlyList<PublicStockShortage>> ShortagesAsync(IReadOnlyList<PricedLine> lines, CancellationToken ct)
    {
        var wants = lines.Select(l => new StorefrontStock.Want(l.ProductId, l.VariantId, l.Qty)).ToList();
        var shortStock = await StorefrontStock.ShortAsync(_db, wants, null, ct);
        // If nothing is short, every line is orderable and the per-line expansion is skipped.
        if (shortStock.Count == 0) return [];

        // perLine[i] is read alongside lines[i] below, so it must follow the same order and count
        // as wants.
        var perLine = await StorefrontStock.ExpandEachAsync(_db, wants, ct);
        var demand = new Dictionary<(Guid, Guid?), decimal>();
        // Total demand per (product, variant) key across all lines, so each line can subtract what
        // the other lines take.
        foreach (var each in perLine)
            foreach (var (key, qty) in each)
                demand[key] = demand.GetValueOrDefault(key) + qty;

        var result = new List<PublicStockShortage>();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var need = perLine[i];
            // Lines with a non-positive quantity, or that touch no short key, are skipped.
            if (line.Qty <= 0m || !need.Keys.Any(shortStock.ContainsKey)) continue;

            var most = decimal.MaxValue;
            foreach (var (key, qty) in need)
            {
                if (!shortStock.TryGetValue(key, out var available)) continue;
                var others = demand[key] - qty;
                var perUnit = qty / line.Qty;
                // For each short key, the most this line can take is what is left after the other
                // lines, divided by its need per unit. For example, 10 available, others needing 4
                // and this line needing 8 for a quantity of 4 (2 per unit) gives (10 − 4) / 2 = 3.
                // The smallest value over all its keys wins.
                most = Math.Min(most, perUnit <= 0m ? 0m : Math.Max(0m, available - others) / perUnit);
            }
            if (most == decimal.MaxValue) continue;

            // With a secondary unit and a positive factor, the result is multiplied by the factor
            // and floored to a whole number (3 × 12 = 36). Otherwise it is cut down to three
            // decimals, so 2.34567 becomes 2.345.
            var canOrder = line.UseSecondary && line.Factor > 0m
                ? Math.Floor(most * line.Factor)
                : Math.Floor(most * 1000m) / 1000m;
            result.Add(new PublicStockShortage(line.ProductId, line.VariantId, line.UseSecondary, canOrder));
        }
        return result;
    }
}
