/*
 * Places hardware orders for a tenant and reads them back, both as per-tenant history and as a
 * platform-wide profit report. CreateForSelfAsync finds the caller's tenant and hands off to
 * CreateAsync. CreateAsync validates the lines, blocks free-plan tenants, prices items from the
 * product catalogue and saves the order with its items in one SaveChangesAsync.
 * GetProfitReportAsync runs three queries over the same UTC date window: status counts, a capped
 * raw row list, and paid-only product revenue. Every read uses AsNoTracking, and only CreateAsync
 * writes through _db.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Domain;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Platform-level reporting for hardware sales. Powers the super-admin
/// revenue dashboard's hardware tab — counts, units, revenue, plus a
/// raw order list for ad-hoc reconciliation.
///
/// <c>TotalMinor</c> is in minor units (paise / kobo / cents).
/// </summary>
public sealed partial class HardwareService : IHardwareService
{
    /// <summary>
    /// A missing user gets 404 and a user without a tenant gets 400 before delegating, so the
    /// caller is also the one recorded as PlacedByUserId.
    /// </summary>
    public async Task<Result<HardwareOrderPlacedDto>> CreateForSelfAsync(
        CreateHardwareOrderRequest req, CancellationToken ct)
    {
        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == req.UserId, ct);
        if (user is null) return Result<HardwareOrderPlacedDto>.Fail("User not found.", 404);
        if (user.TenantId is null) return Result<HardwareOrderPlacedDto>.Fail("User is not a tenant member.", 400);
        return await CreateAsync(user.TenantId.Value, user.Id, req, ct);
    }

    /// <summary>
    /// Lists only active plans, ordered by DisplayOrder and projected to id, code and name.
    /// </summary>
    public async Task<IReadOnlyList<HardwarePlanOptionDto>> ListOptionsAsync(CancellationToken ct)
    {
        return await _db.Plans.AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.DisplayOrder)
            .Select(p => new HardwarePlanOptionDto(p.Id, p.Code, p.Name))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Checks run in this order: non-empty lines, known product ids, subscription and plan, the
    /// free-plan gate, then per-line active and quantity checks. Any failure returns before the
    /// order is added to the context, so a rejected request writes nothing.
    /// </summary>
    public async Task<Result<HardwareOrderPlacedDto>> CreateAsync(
        Guid targetTenantId, Guid actingUserId, CreateHardwareOrderRequest req, CancellationToken ct)
    {
        if (req.Lines is null || req.Lines.Count == 0)
            return Result<HardwareOrderPlacedDto>.Fail("At least one line is required.", 400);

        // Duplicate product ids across lines are collapsed for the lookup, but each request line
        // is still priced separately below.
        var productIds = req.Lines.Select(l => l.HardwareProductId).Distinct().ToArray();
        var products = await _db.HardwareProducts
            .Where(x => productIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, ct);

        // Picks the first requested id with no loaded product, so only one unknown id is reported
        // even when several are missing.
        var unknown = productIds.FirstOrDefault(id => !products.ContainsKey(id));
        if (unknown != Guid.Empty)
            return Result<HardwareOrderPlacedDto>.Fail($"Unknown hardware product id: {unknown}", 400);

        // ─── Free-plan gate (mirrors TenantAddonService / SubscriptionsService) ───
        var sub = await _db.Subscriptions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.TenantId == targetTenantId, ct);
        if (sub is null)
            return Result<HardwareOrderPlacedDto>.Fail("Tenant has no subscription.", 400);
        // A subscription that points to a plan row that can no longer be found is reported as a
        // server error (500), not a client error.
        var plan = await _db.Plans.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == sub.PlanId, ct);
        if (plan is null)
            return Result<HardwareOrderPlacedDto>.Fail("Subscribed plan no longer exists.", 500);
        if (IsFreePlan(plan))
            return Result<HardwareOrderPlacedDto>.Fail(
                "Hardware is not available on the Free plan. Upgrade to purchase hardware.", 409);

        var resolved = new List<HardwareOrderLine>();
        // Each id is present in products here because of the unknown-id check above.
        foreach (var l in req.Lines)
        {
            var p = products[l.HardwareProductId];
            if (!p.IsActive)
                return Result<HardwareOrderPlacedDto>.Fail($"Hardware product '{p.Code}' is not active.", 409);
            if (l.Quantity <= 0)
                return Result<HardwareOrderPlacedDto>.Fail(
                    $"Quantity for '{p.Code}' must be at least 1.", 400);
            resolved.Add(new HardwareOrderLine(p, l.Quantity));
        }

        // Catalogue prices are multiplied by this currency-dependent factor to reach minor units.
        // Example, assuming the factor is 100: lines of a 10 item at quantity 2 and quantity 1
        // give 2000 + 1000 = 3000. Adding ShippingMinor "5.50" (550) and TaxMinor "120" (120)
        // gives a total of 3670.
        var minor = MonetaryConverter.ToMinorSafe(sub.Currency);
        var subtotal = resolved.Sum(x => x.Product.PriceListMonthly * x.Quantity * minor);
        var shipping = ParseMinor(req.ShippingMinor);
        var tax = ParseMinor(req.TaxMinor);
        if (shipping < 0)
            return Result<HardwareOrderPlacedDto>.Fail("Shipping amount cannot be negative.", 400);
        if (tax < 0)
            return Result<HardwareOrderPlacedDto>.Fail("Tax amount cannot be negative.", 400);
        // The total includes shipping and tax, but the profit report's revenue uses only item
        // Quantity times PriceMinor, so shipping and tax never reach it.
        var total = subtotal + shipping + tax;

        // New orders start as PendingPayment, so they appear in status counts and raw rows but add
        // no report revenue until their status is Paid. Blank optional address fields become null
        // and the rest are trimmed. CountryCode is trimmed and upper-cased, so " in " becomes
        // "IN". RecipientName, Line1 and City are stored as sent.
        var order = new HardwareOrder
        {
            TenantId = targetTenantId,
            Status = HardwareOrderStatus.PendingPayment,
            Currency = sub.Currency,
            TotalMinor = total,
            ShippingMinor = shipping,
            TaxMinor = tax,
            PlacedByUserId = actingUserId,
            ShipTo = new HardwareOrderAddress
            {
                RecipientName = req.ShippingAddress.RecipientName,
                Line1 = req.ShippingAddress.Line1,
                Line2 = string.IsNullOrWhiteSpace(req.ShippingAddress.Line2)
                    ? null : req.ShippingAddress.Line2.Trim(),
                City = req.ShippingAddress.City,
                Region = string.IsNullOrWhiteSpace(req.ShippingAddress.Region)
                    ? null : req.ShippingAddress.Region.Trim(),
                PostalCode = string.IsNullOrWhiteSpace(req.ShippingAddress.PostalCode)
                    ? null : req.ShippingAddress.PostalCode.Trim(),
                CountryCode = req.ShippingAddress.CountryCode.Trim().ToUpperInvariant(),
                Phone = string.IsNullOrWhiteSpace(req.ShippingAddress.Phone)
                    ? null : req.ShippingAddress.Phone.Trim(),
            },
        };

        // PriceMinor holds the unit price, not the line total, so Quantity * PriceMinor gives back
        // each line's share of the subtotal. Code and name are copied as values, so the item keeps
        // them as they were when it was placed.
        foreach (var r in resolved)
        {
            order.Items.Add(new HardwareOrderItem
            {
                ProductCode = r.Product.Code,
                ProductName = r.Product.Name,
                Quantity = r.Quantity,
                PriceMinor = r.Product.PriceListMonthly * minor,
            });
        }

        _db.HardwareOrders.Add(order);
        // The order and its items are inserted together through the Items navigation, and order.Id
        // is read only after the save.
        await _db.SaveChangesAsync(ct);

        return Result<HardwareOrderPlacedDto>.Ok(new HardwareOrderPlacedDto(order.Id));
    }

    public async Task<HardwareProfitReportDto> GetProfitReportAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // A reversed range is swapped rather than rejected, and the returned From and To carry the
        // swapped values.
        if (to < from)
        {
            var swap = from;
            from = to;
            to = swap;
        }

        var fromDt = from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        // The upper bound is midnight UTC after the to day and is exclusive, so both end days are
        // included. When from equals to, this gives one 24-hour window.
        var toDt = to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);

        // ---- Top-level order aggregates ----
        var orders = await _db.HardwareOrders.AsNoTracking()
            .Where(o => o.CreatedAt >= fromDt && o.CreatedAt < toDt)
            .Select(o => new { o.Status, o.TotalMinor })
            .ToListAsync(ct);

        // Statuses with no orders are absent from this dictionary rather than mapped to zero,
        // which is why paidCount falls back to 0.
        var byStatus = orders
            .GroupBy(o => o.Status)
            .ToDictionary(g => g.Key, g => g.Count());

        var paidCount = byStatus.GetValueOrDefault(HardwareOrderStatus.Paid, 0);

        // ---- Order-row enumeration (raw list) ----
        var rows = await _db.HardwareOrders.AsNoTracking()
            .AsSplitQuery()
            .Include(o => o.Tenant)
            .Include(o => o.Items)
            .Where(o => o.CreatedAt >= fromDt && o.CreatedAt < toDt)
            .OrderByDescending(o => o.CreatedAt)
            .Take(200) // hard cap for a single report response
            .ToListAsync(ct);

        // The rows are the newest 200 orders in the window, while the counts cover every order in
        // it, so OrderCount can exceed Rows.Count. An order with no loaded Tenant shows a dash,
        // and the unit count sums its item quantities.
        var rowsDto = rows.Select(o => new HardwareProfitReportRowDto(
            o.Id,
            o.Tenant?.Name ?? "—",
            o.Status,
            o.CreatedAt,
            o.Items.Sum(i => i.Quantity),
            o.TotalMinor,
            Currency: o.Currency)).ToList();

        // ---- Product aggregates (paid only) ----
        var lines = await (
            from i in _db.HardwareOrderItems.AsNoTracking()
            join o in _db.HardwareOrders.AsNoTracking() on i.HardwareOrderId equals o.Id
            where o.CreatedAt >= fromDt && o.CreatedAt < toDt
                  && o.Status == HardwareOrderStatus.Paid
            select new { i.ProductCode, i.ProductName, i.Quantity, i.PriceMinor, OrderId = o.Id }
        ).ToListAsync(ct);

        // Sums unit price times quantity over the items of paid orders only. For example, 3 units
        // at 2500 plus 1 unit at 4000 gives 11500.
        var totalRevenueMinor = lines.Sum(x => x.Quantity * x.PriceMinor);

        // Groups by code and name together, so a product stored under two names gives two rows.
        // OrderCount counts distinct orders, so an order with two lines of the same product counts
        // once. Results are sorted with the highest revenue first.
        var productsDto = lines
            .GroupBy(x => new { x.ProductCode, x.ProductName })
            .Select(g => new HardwareProductRevenueDto(
                ProductCode: g.Key.ProductCode,
                ProductName: g.Key.ProductName,
                OrderCount: g.Select(x => x.OrderId).Distinct().Count(),
                TotalUnits: g.Sum(x => x.Quantity),
                TotalRevenue: g.Sum(x => x.Quantity * x.PriceMinor)))
            .OrderByDescending(x => x.TotalRevenue)
            .ToList();

        // OrderCount and TotalOrders carry the same value: all orders in the window, whatever
        // their status.
        return new HardwareProfitReportDto(
            From: from,
            To: to,
            OrderCountByStatus: byStatus,
            OrderCount: orders.Count,
            TotalOrders: orders.Count,
            PaidCount: paidCount,
            TotalRevenue: totalRevenueMinor,
            Products: productsDto,
            Rows: rowsDto);
    }

    /// <summary>
    /// Per-tenant hardware order history.
    /// <see cref="ListForSelfAsync"/> resolves the tenant from the user;
    /// the tenant-scoped variant takes the tenant id directly so platform
    /// admins can read another tenant's purchase history.
    /// </summary>
    public async Task<IReadOnlyList<MyHardwareOrderRowDto>> ListForTenantAsync(Guid tenantId, CancellationToken ct)
    {
        // Returns the tenant's newest 100 orders. AsSplitQuery loads the items in a separate query
        // rather than in one joined result.
        var rows = await _db.HardwareOrders.AsNoTracking()
            .AsSplitQuery()
            .Include(o => o.Items)
            .Where(o => o.TenantId == tenantId)
            .OrderByDescending(o => o.CreatedAt)
            .Take(100)
            .ToListAsync(ct);

        return rows.Select(o => new MyHardwareOrderRowDto(
            Id: o.Id,
            Status: o.Status,
            PlacedAt: o.CreatedAt,
            UnitCount: o.Items.Sum(i => i.Quantity),
            TotalMinor: o.TotalMinor,
            Currency: o.Currency,
            Items: o.Items.Select(i => new MyHardwareOrderItemDto(
                ProductCode: i.ProductCode,
                ProductName: i.ProductName,
                Quantity: i.Quantity,
                PriceMinor: i.PriceMinor)).ToList())).ToList();
    }

    /// <summary>
    /// After finding the tenant from the user, this uses the same query and projection as
    /// ListForTenantAsync. An unknown user, or one without a tenant, gets an empty list rather than
    /// an error.
    /// </summary>
    public async Task<IReadOnlyList<MyHardwareOrderRowDto>> ListForSelfAsync(Guid userId, CancellationToken ct)
    {
        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null) return [];
        if (user.TenantId is null) return [];

        var rows = await _db.HardwareOrders.AsNoTracking()
            .AsSplitQuery()
            .Include(o => o.Items)
            .Where(o => o.TenantId == user.TenantId.Value)
            .OrderByDescending(o => o.CreatedAt)
            .Take(100)
            .ToListAsync(ct);

        return rows.Select(o => new MyHardwareOrderRowDto(
            Id: o.Id,
            Status: o.Status,
            PlacedAt: o.CreatedAt,
            UnitCount: o.Items.Sum(i => i.Quantity),
            TotalMinor: o.TotalMinor,
            Currency: o.Currency,
            Items: o.Items.Select(i => new MyHardwareOrderItemDto(
                ProductCode: i.ProductCode,
                ProductName: i.ProductName,
                Quantity: i.Quantity,
                PriceMinor: i.PriceMinor)).ToList())).ToList();
    }

    /// <summary>
    /// A plan counts as free either by the code "FREE" in any letter case or by a monthly list
    /// price of zero or less, so a zero-priced plan under another code is blocked too.
    /// </summary>
    private static bool IsFreePlan(Plan plan) =>
        plan.Code.Equals("FREE", StringComparison.OrdinalIgnoreCase)
        || plan.PriceListMonthly <= 0m;

    /// <summary>
    /// Null or blank input yields 0. Decimal strings are scaled by 100 and rounded half away from
    /// zero, so "99.00" gives 9900 and "0.005" gives 1. Integer strings pass through: "9900" stays
    /// 9900, and "-5" comes back negative for the caller to reject. Text such as "1,000" or "abc"
    /// fails TryParse and becomes 0.
    /// </summary>
    private static long ParseMinor(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 0;
        // Allow the request to send a decimal major-unit string ("99.00") or a
        // minor-unit integer ("9900"). We treat anything with a decimal point
        // as major units and convert; otherwise assume already-minor.
        if (raw.Contains('.'))
        {
            var major = decimal.Parse(raw, System.Globalization.CultureInfo.InvariantCulture);
            return (long)Math.Round(major * 100m, MidpointRounding.AwayFromZero);
        }
        return long.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
    }
}
