using System.Text.RegularExpressions;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Catalog;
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
    // Customer portal. Every method here is callable with NO login: the slug is the business identifier and the
    // invoice token is the customer's secret.

    /// <summary>Lowercase letters, digits and hyphens, and it must start and end with a letter or digit.</summary>
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,58}[a-z0-9])?$")]
    private static partial Regex SlugPattern();

    public static bool IsValidSlug(string slug) =>
        slug is not null && SlugPattern().IsMatch(slug);

    // Slug → business takes one cross-tenant lookup (a visitor has no tenant until the slug is resolved); once the
    // tenant is known the customer-facing data runs WITH isolation on (TenantOverride.Begin).
    private async Task<Shop?> ResolveAsync(string slug, Guid? businessId, string feature, CancellationToken ct)
    {
        var id = businessId ?? await db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => b.PublicSlug == slug)
            .Select(b => (Guid?)b.Id).FirstOrDefaultAsync(ct);
        if (id is null) return null;

        using var _ = TenantOverride.Begin(id.Value);
        if (!await entitlements.IsAvailableAsync(feature, ct)) return null;

        var shop = await db.Businesses.FirstOrDefaultAsync(b => b.Id == id.Value, ct);
        if (shop is null) return null;

        var s = await sales.GetSettingsAsync(ct);
        var b = await settings.GetAsync(ct);
        return new Shop(id.Value, new PublicShopDto(
            shop.Name, shop.BrandColor,
            s.AllowOnlineBooking, s.CustomerLinksEnabled, s.PublicResultsEnabled, s.OnlineStoreEnabled, s.AllowStoreOrdering,
            b.Tagline, b.Website, b.PhoneNumbers, b.LogoUrl, b.WhatsApp, b.Facebook, b.OperatingHours));
    }

    // GET /api/public/invoice/{token} — the token carries the business id, so this needs no slug resolution.
    public async Task<Result<PublicInvoicePage>> InvoiceAsync(string token, CancellationToken ct)
    {
        if (!tokens.TryExtract(token, out var businessId) || businessId is null)
            return Error.NotFound("not_found");

        using var _ = TenantOverride.Begin(businessId.Value);
        if (!await entitlements.IsAvailableAsync("customer_links", ct)) return Error.NotFound("not_found");

        var page = await sales.InvoiceViewAsync(token, ct);
        if (page is null) return Error.NotFound("not_found");

        var shop = await db.Businesses.FirstOrDefaultAsync(x => x.Id == businessId.Value, ct);
        var s = await sales.GetSettingsAsync(ct, branchId: null);
        var b = await settings.GetAsync(ct);
        var balance = await sales.TokenBalanceAsync(token, ct);
        return Result.Success(new PublicInvoicePage(
            new PublicShopDto(shop!.Name, shop.BrandColor,
                s.AllowOnlineBooking, s.CustomerLinksEnabled, s.PublicResultsEnabled, s.OnlineStoreEnabled, s.AllowStoreOrdering,
                b.Tagline, b.Website, b.PhoneNumbers, b.LogoUrl, b.WhatsApp, b.Facebook, b.OperatingHours),
            page, balance,
            tokens.InvoiceUrl(businessId.Value, page.Number),
            tokens.ReceiptUrl(businessId.Value, page.Number)));
    }

    public async Task<Result<PublicShopDto>> ShopAsync(string slug, CancellationToken ct)
    {
        var shop = await ResolveAsync(slug, null, "customer_links", ct)
                   ?? await ResolveAsync(slug, null, "online_store", ct);
        if (shop is null || (!shop.Dto.DueCheck && !shop.Dto.WarrantyCheck && !shop.Dto.Store))
            return Error.NotFound("not_found");
        return Result.Success(shop.Dto);
    }

    // GET /api/public/due — the customer's balance due by phone: a masked name, the total and the last payment date only.
    public async Task<Result<PublicDueResult>> DueCheckAsync(string slug, string phone, CancellationToken ct)
    {
        var shop = await ResolveAsync(slug, null, "customer_links", ct);
        if (shop is null || !shop.Dto.DueCheck) return Error.NotFound("not_found");

        var local = PhoneMatch.Local(phone);
        if (local is null) return Error.Validation("bad_phone");

        using var _ = TenantOverride.Begin(shop.Id);
        var matches = await PhoneMatch.PartiesAsync(db, local, false, ct);
        if (matches.Count == 0) return Result.Success(new PublicDueResult(false, null, 0m, null));

        var ids = matches.Select(m => m.Id).ToList();
        var last = await db.Payments.AsNoTracking()
            .Where(p => p.PartyId != null && ids.Contains(p.PartyId.Value) && p.Direction == Domain.Enums.PaymentDirection.CustomerReceipt
                        && p.Status != Domain.Enums.PaymentStatus.Void)
            .MaxAsync(p => (DateOnly?)p.Date, ct);

        return Result.Success(new PublicDueResult(true, MaskName(matches[0].Name),
            Math.Round(matches.Sum(m => m.Balance), 2), last));
    }

    // GET /api/public/warranty — search the business's stock units by serial or product name; at most the first 3 matches.
    public async Task<Result<PublicWarrantyResult>> WarrantyCheckAsync(string slug, string? query, CancellationToken ct)
    {
        var shop = await ResolveAsync(slug, null, "customer_links", ct);
        if (shop is null || !shop.Dto.WarrantyCheck) return Error.NotFound("not_found");

        var q = query?.Trim();
        if (string.IsNullOrEmpty(q)) return Result.Success(new PublicWarrantyResult([]));
        if (q.Length > 200) q = q[..200];

        using var _ = TenantOverride.Begin(shop.Id);
        var hits = await db.StockUnits.AsNoTracking()
            .Where(u => u.Status == StockUnitStatus.InStock
                        && (u.SerialNumber == q
                            || u.ProductName.Contains(q) || (u.VariantName != null && u.VariantName.Contains(q))
                            || (u.Product!.Code != null && u.Product.Code.Contains(q))
                            || u.Variant!.Barcode == q))
            .OrderByDescending(u => u.CreatedAtUtc)
            .Select(u => new
            {
                u.Id, u.SerialNumber, u.ProductName, u.VariantName, u.UnitCost, u.Mode, u.CreatedAtUtc, u.Lines,
                Assets = u.Assets
                    .Select(a => new { a.Id, a.DueDate, a.Sale!.Number, FirstLine = a.Sale.Lines.OrderBy(l => l.Sort).First().ProductName })
                    .ToList(),
            })
            .Take(3)
            .ToListAsync(ct);

        var items = hits.Select(u => new PublicWarrantyItem(
            u.Id, u.SerialNumber, u.ProductName, u.VariantName, u.UnitCost, u.Mode, u.CreatedAtUtc, u.Lines,
            u.Assets.Select(a => new PublicWarrantyAsset(a.Id, MaskName(a.FirstLine), a.Number, a.DueDate)).ToList())).ToList();
        return Result.Success(new PublicWarrantyResult(items));
    }

    // GET /api/public/store — the online shop catalogue with live sale-branch stock, paginated.
    private const int StorePageSize = 24;

    public async Task<Result<PublicStorePage>> StoreAsync(string slug, string? search, Guid? categoryId, int page, CancellationToken ct)
    {
        var shop = await ResolveAsync(slug, null, "online_store", ct);
        if (shop is null || !shop.Dto.Store) return Error.NotFound("not_found");

        using var _ = TenantOverride.Begin(shop.Id);
        if (await BusinessResets.Active(db, shop.Id, ct))
            return Result.Success(new PublicStorePage([], 1, 1, StorePageSize, 1, 1, shop.Dto));
        var branchId = await StorefrontStock.DefaultBranchAsync(db, ct);

        var p = StorefrontStock.SearchPredicate(search);
        var filterCatId = categoryId.HasValue && await db.ProductCategories.AsNoTracking().AnyAsync(k => k.Id == categoryId.Value, ct) ? categoryId : null;

        if ((shop.Dto.StoreTotalStockLimit is not null && (await StorefrontStock.StorefrontTotalAsync(db, ct)) >= shop.Dto.StoreTotalStockLimit.Value)
            || (shop.Dto.StoreCategoryStockLimit is not null && filterCatId.HasValue && (await StorefrontStock.StorefrontCategoryAsync(db, filterCatId.Value, ct)) >= shop.Dto.StoreCategoryStockLimit.Value)
            || (shop.Dto.StoreProductStockLimit is not null && filterCatId.HasValue && await db.StorefrontProducts.IgnoreQueryFilters().AnyAsync(pp => !pp.IsDeleted && pp.CategoryId == filterCatId && (pp.Product == null || pp.Product.Category == null || !pp.Product.Category.IsVariable) && (pp.Product == null || pp.Product.IsVariable || StorefrontStock.CoveredOnline(pp.InStorefrontSince, pp.Product.StockUnits.Where(u => u.Status == StockUnitStatus.Available && (u.Mode == StockUnitMode.Quantity ? u.BranchId == branchId : u.Branch!.Sells && u.Branch.IsActive)))) && pp.StockUnits.Count(u => u.Status == StockUnitStatus.Available && (u.Mode == StockUnitMode.Quantity ? u.BranchId == branchId : u.Branch!.Sells && u.Branch.IsActive)) >= shop.Dto.StoreProductStockLimit.Value, ct)))
            return Result.Success(new PublicStorePage([], 1, 1, StorePageSize, 1, 1, shop.Dto));

        // The grid shows only products with a category and available stock at a selling branch.
        System.Linq.Expressions.Expression<Func<StorefrontProduct, bool>> store = pp =>
            pp.Product != null && pp.Product.Category != null && pp.StockUnits.Any(u =>
            u.Status == StockUnitStatus.Available
            && (u.Mode == StockUnitMode.Quantity
                    ? u.BranchId == branchId
                    : u.Branch!.Sells && u.Branch.IsActive));
        var min = shop.Dto.StoreMinPrice;
        var max = shop.Dto.StoreMaxPrice;
        var query = db.StorefrontProducts.AsNoTracking()
            .OrderBy(x => x.Sort).ThenBy(x => x.Id)
            .Where(x => x.Product != null
                        && (x.Product.Category == null || !x.Product.Category.IsVariable || x.Variant != null))
            .Where(StorefrontStock.DemoStockPredicate(shop.Dto.DemoStockPercent, shop.Dto.DemoStockUnits))
            .Where(p)
            .Where(store)
            .Where(d => filterCatId == null || d.CategoryId == filterCatId)
            .Where(d => (min == null || (d.RetailRate != null && d.RetailRate.Value >= min.Value))
                        && (max == null || (d.RetailRate != null && d.RetailRate.Value <= max.Value)));
        if (shop.Dto.StoreEnforceStockCover)
            query = query.Where(ep => ep.Product != null && (ep.Product.Category!.IsVariable
                                                             || StorefrontStock.CoveredOnline(ep.InStorefrontSince, ep.Product.StockUnits.Where(u => u.Status == StockUnitStatus.Available && (u.Mode == StockUnitMode.Quantity ? u.BranchId == branchId : u.Branch!.Sells && u.Branch.IsActive)))));
        query = query.OrderBy(x => x.InStorefrontSince == null && x.StockUnits.Any(u => u.Status == StockUnitStatus.Available && (u.Mode == StockUnitMode.Quantity ? u.BranchId == branchId : u.Branch!.Sells && u.Branch.IsActive)))
                     .ThenBy(x => x.Sort).ThenBy(x => x.Id);

        var total = await query.CountAsync(ct);
        var effPage = StorefrontStock.EffectivePage(total, StorePageSize, page);
        var rows = await query.Skip((effPage - 1) * StorePageSize).Take(StorePageSize).ToListAsync(ct);
        if (shop.Dto.StoreMaxPages is not null && total > StorePageSize * shop.Dto.StoreMaxPages.Value)
            rows = [];
        var storeTotalFull = shop.Dto.StoreTotalStockLimit is not null && (await StorefrontStock.StorefrontTotalAsync(db, ct)) >= shop.Dto.StoreTotalStockLimit.Value;

        await StorefrontStock.RefreshHashesAsync(db, rows, ct);

        var trim = shop.Dto.DemoStockPercent > 0 || shop.Dto.DemoStockUnits is not null;
        var entries = new List<PublicStoreEntryDto>(rows.Count);
        foreach (var r in rows)
        {
            var d = await StorefrontStock.ProductDtoForAsync(db, r, branchId, ct);
            if (d is null) continue;
            if ((shop.Dto.StoreProductStockLimit is not null && filterCatId.HasValue && d.CategoryId == filterCatId && d.SecondaryStock + d.PrimaryStock >= shop.Dto.StoreProductStockLimit.Value)
                || (shop.Dto.StoreCategoryStockLimit is not null && filterCatId.HasValue && storeTotalFull))
                continue;
            var v = r.Variant;
            var hash = d.SecondaryRate ?? d.RetailRate ?? 0m;
            if (trim && r.StockHash <= 0m)
                r.StockHash = hash;
            entries.Add(new PublicStoreEntryDto(d, d.CategoryId, Effective(d, r.StockHash), v is not null ? Parsing.StripParenthesised(v.Name) : d.Name));
        }

        return Result.Success(new PublicStorePage(entries, effPage, entries.Count, StorePageSize, StorePageSize, StorefrontStock.TotalPages(total, StorePageSize), shop.Dto));
    }

    // POST /api/public/order-request — the customer's order request: captured as a pending storefront order, linked to
    // the party, for the shop's staff to accept and fulfil. The response carries the order number, total and line count.
    public async Task<Result<PublicOrderResult>> PlaceOrderAsync(string slug, PublicOrderInput input, CancellationToken ct)
    {
        var shop = await ResolveAsync(slug, null, "online_store", ct);
        if (shop is null || !shop.Dto.StoreOrdering) return Error.NotFound("not_found");

        var local = PhoneMatch.Local(input.Phone);
        if (local is null) return Error.Validation("bad_phone");
        if (input.Lines is not { Count: > 0 } || input.Lines.Count > 50) return Error.Validation("empty_order");
        if (input.Lines.Any(l => l.Qty <= 0m || l.Qty > 99999m)) return Error.Validation("bad_qty");
        var note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();
        if (note is { Length: > 500 }) note = note[..500];
        var address = string.IsNullOrWhiteSpace(input.Address) ? null : input.Address.Trim();
        if (address is { Length: > 300 }) address = address[..300];
        var couponCode = string.IsNullOrWhiteSpace(input.CouponCode) ? null : CouponRules.Normalize(input.CouponCode);
        if (couponCode is { Length: > 40 }) return Error.Validation("bad_coupon");

        using var _ = TenantOverride.Begin(shop.Id);
        var party = await PhoneMatch.PartiesAsync(db, local, true, ct) is { Count: > 0 } parties ? parties[0] : null;
        if (party is null) return Error.NotFound("not_customer");

        var placed = await UnitOfWork.InTransactionAsync(db, async token =>
        {
            await StorefrontStock.LockAsync(db, shop.Id, token);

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
                var applied = await CouponRules.EvaluateAsync(db, couponCode, subTotal, party.Id, false, true, token);
                if (applied.IsFailure) return Result.Failure<PublicOrderResult>(Error.Validation("bad_coupon"));
                coupon = applied.Value.Item1.Code;
                couponDiscount = applied.Value.Item2;
            }

            var today = (await BusinessClock.TodayAsync(db, token)).Item1;
            var phone = input.Phone.Trim();
            var now = DateTimeOffset.UtcNow;
            var order = new Domain.Sales.StorefrontOrder
            {
                Number = await numbering.NextAsync("WEB", today, token),
                PartyId = party.Id,
                Date = today,
                Status = Domain.Sales.StorefrontOrderStatus.Pending,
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
            foreach (var l in lines.OrderBy(x => x.Name))
                order.Lines.Add(new Domain.Sales.StorefrontOrderLine
                {
                    ProductId = l.ProductId, VariantId = l.VariantId,
                    ProductName = l.Name, VariantName = l.VariantName, UnitSymbol = l.UnitSymbol,
                    Qty = l.Qty, Rate = l.Rate, LineTotal = l.LineTotal,
                    SecondaryQty = l.SecondaryQty, SecondaryRate = l.SecondaryRate,
                });
            db.StorefrontOrders.Add(order);

            // The shop owner's in-app alert, written inside this transaction so it lands atomically with the order;
            // the push goes out best-effort after commit below.
            db.UserNotifications.Add(new UserNotification
            {
                BusinessId = shop.Id,
                AegisUserId = shop.OwnerUserId,
                Type = Domain.Enums.UserNoticeType.StoreOrder,
                Title = "New online order " + order.Number,
                Body = party.Name + " · " + order.Lines.Count + " item(s) · Tk " + order.Total.ToString("N2"),
                LinkUrl = "/sales/orders",
                CreatedAtUtc = now,
            });

            await db.SaveChangesAsync(token);
            return Result.Success(new PublicOrderResult(order.Number!, order.Total, order.Lines.Count));
        }, ct);

        if (placed.IsSuccess)
        {
            try
            {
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
        if (input.Lines is not { Count: > 0 } || input.Lines.Count > 50) return Error.Validation("empty_order");
        if (input.Lines.Any(l => l.Qty <= 0m || l.Qty > 99999m)) return Error.Validation("bad_qty");
        var couponCode = string.IsNullOrWhiteSpace(input.CouponCode) ? null : CouponRules.Normalize(input.CouponCode);

        using var _ = TenantOverride.Begin(shop.Id);
        var party = (await PhoneMatch.PartiesAsync(db, local, true, ct)).FirstOrDefault();
        if (party is null) return Error.NotFound("not_customer");

        var priced = await PriceLinesAsync(input.Lines, ct);
        if (priced.IsFailure) return priced.Error;
        var (lines, subTotal) = priced.Value;
        var shortages = await ShortagesAsync(lines, ct);

        var b = await settings.GetAsync(ct);
        var points = b.EnableMembership ? party.RewardPoints : 0;
        var pointsValue = points > 0 && b.RewardRedeemValue > 0m && points >= b.RewardMinRedeemPoints
            ? Math.Round(points * b.RewardRedeemValue, 2)
            : 0m;
        var masked = MaskName(party.Name);

        if (couponCode is null)
            return Result.Success(new PublicCouponPreview("", subTotal, 0m, subTotal, true, null, true, masked, points, pointsValue, shortages));

        var applied = await CouponRules.EvaluateAsync(db, couponCode, subTotal, party.Id, false, false, ct);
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
        var shortStock = await StorefrontStock.ShortAsync(db, wants, null, ct);
        if (shortStock.Count == 0) return [];

        var perLine = await StorefrontStock.ExpandEachAsync(db, wants, ct);
        var demand = new Dictionary<(Guid, Guid?), decimal>();
        foreach (var each in perLine)
            foreach (var (key, qty) in each)
                demand[key] = demand.GetValueOrDefault(key) + qty;

        var result = new List<PublicStockShortage>();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var need = perLine[i];
            if (line.Qty <= 0m || !need.Keys.Any(shortStock.ContainsKey)) continue;

            var most = decimal.MaxValue;
            foreach (var (key, qty) in need)
            {
                if (!shortStock.TryGetValue(key, out var available)) continue;
                var others = demand[key] - qty;
                var perUnit = qty / line.Qty;
                most = Math.Min(most, perUnit <= 0m ? 0m : Math.Max(0m, available - others) / perUnit);
            }
            if (most == decimal.MaxValue) continue;

            var canOrder = line.UseSecondary && line.Factor > 0m
                ? Math.Floor(most * line.Factor)
                : Math.Floor(most * 1000m) / 1000m;
            result.Add(new PublicStockShortage(line.ProductId, line.VariantId, line.UseSecondary, canOrder));
        }
        return result;
    }

    // GET /api/public/store/recent-signups — the newest sign-ups, with only the readable part of each username.
    public async Task<RecentSignupsDto> RecentSignupsAsync(int take, CancellationToken ct)
    {
        take = Math.Clamp(take, 1, 200);

        var users = await UserSqlReads.RecentSignupsAsync(db, take, ct);

        var all = users
            .Select(u => new PublicStoreUserDto(u.Id, UsernameLabel(u.UserName), u.CreatedAtUtc))
            .ToList();

        PublicStoreUserDto? Pick(string prefix) =>
            all.FirstOrDefault(e => e.Username.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase));

        return new RecentSignupsDto(
            all.Take(take).ToList(),
            Pick("shop"),
            Pick(AegisCode.ErpPrefix),
            Pick("pelvirio"));
    }
}
