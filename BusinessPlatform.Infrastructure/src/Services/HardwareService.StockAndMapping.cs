using System.Text;
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hardware;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

using HardwareStockMovementDto = BusinessPlatform.Application.Hardware.HardwareStockMovementDto;

namespace BusinessPlatform.Infrastructure.Services
{
    public sealed partial class HardwareService : IHardwareService
    {
        // == stock + supplier costing (v2.8.2) ==
        // Returns a cancelled order's components to the shelf and clears the order's costing.
        private async Task ReturnStockAsync(HardwareOrder order, CancellationToken ct)
        {
            // Every shelf change takes that product's row lock. To avoid two workers deadlocking (orders touching
            // the same products in opposite order), each shelf is locked ONCE, in ascending product order, and all
            // its returns applied together: (qty, sum of qty*component unit-cost, every component costed?).
            var ret = new SortedDictionary<Guid, (int Qty, decimal Value, bool Costed)>();
            foreach (HardwareOrderLine l in order.Lines)
            {
                // A null or "null" ComponentsJson yields an empty list, so that line returns
                // nothing to stock.
                foreach (HardwareComponent c in JsonSerializer.Deserialize<List<HardwareComponent>>(l.ComponentsJson, Json) ?? [])
                {
                    // Each line holds Quantity copies of its components, so a component with Qty 2
                    // on a line of 3 returns 6 units.
                    int qty = c.Qty * l.Quantity;
                    (int q, decimal v, bool costed) = ret.TryGetValue(c.ProductId, out var prev) ? prev : (0, 0m, true);
                    // A missing or zero UnitCost adds nothing to the value and marks the whole
                    // product as uncosted, so a half-known value is never averaged in.
                    ret[c.ProductId] = (q + qty, v + qty * (c.UnitCost ?? 0m), costed && c.UnitCost is > 0);
                }
            }
            // SortedDictionary enumerates in ascending Guid order, and that ordering is what the
            // locking rule above depends on.
            foreach ((Guid productId, (int qty, decimal value, bool costed)) in ret)
            {
                // Fully costed components come back at their own average cost; otherwise at the shelf's current cost.
                ShelfRow? sh = await LockShelfAsync(productId, ct);
                // A product with no row is skipped, which means its quantity is neither restocked
                // nor recorded as a movement.
                if (sh is null) continue;
                // Average of the component costs already gathered, e.g. 3 units worth 301.50 in
                // total come back at 100.5; a product with any uncosted component comes back at
                // the shelf's present cost instead.
                decimal unitCost = costed ? CostRound(value / qty) : sh.CostPrice;
                int after = sh.StockOnHand + qty;
                // The blended cost is worked out from the stock before the return, so it has to be
                // read before the new stock figure is written.
                decimal cost = HardwareCosting.Average(sh.StockOnHand, sh.CostPrice, qty, unitCost);
                await SetShelfAsync(productId, after, cost, ct);
                _db.HardwareStockMovements.Add(Movement(productId, "cancel", qty, unitCost, after, cost, orderId: order.Id));
            }
            // The costing is cleared only after every shelf has been put back, because the loop
            // above still reads the component costs from the lines.
            order.CostTotal = 0m;
            // The order is marked incomplete so the profit in ToDto comes back null and no longer
            // shows a figure for goods that went back to stock.
            order.CostComplete = false;
            foreach (HardwareOrderLine l in order.Lines) l.CostTotal = 0m;
        }

        // -- locking ---------------------------------------------------------------------------

        // Reads a product's stock and cost and holds its row lock until the transaction ends.
        private async Task<ShelfRow?> LockShelfAsync(Guid productId, CancellationToken ct) =>
            (await _db.Database.SqlQuery<ShelfRow>(
                $"SELECT \"StockOnHand\", \"CostPrice\" FROM hardware_products WHERE \"Id\" = {productId} FOR UPDATE")
                .ToListAsync(ct))
            .FirstOrDefault();

        /// <summary>
        /// Call this only after LockShelfAsync within the same transaction, otherwise another
        /// worker can overwrite the stock in between.
        /// </summary>
        private Task SetShelfAsync(Guid productId, int stock, decimal cost, CancellationToken ct) =>
            _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE hardware_products SET \"StockOnHand\" = {stock}, \"CostPrice\" = {cost} WHERE \"Id\" = {productId}", ct);

        private static HardwareStockMovement Movement(Guid productId, string kind, int qty, decimal unitCost,
            int stockAfter, decimal costAfter, Guid? orderId = null, string? supplier = null, string? note = null) =>
            new()
            {
                ProductId = productId, Kind = kind, Quantity = qty, UnitCost = unitCost,
                StockAfter = stockAfter, CostAfter = costAfter, OrderId = orderId,
                Supplier = supplier, Note = note
            };

        /// <summary>
        /// Costs are kept to 4 decimal places with halves rounded away from zero, e.g. 1.23455
        /// becomes 1.2346.
        /// </summary>
        private static decimal CostRound(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

        // == payments ==

        // The same-day rule reads "today" in the shop's own business day, not the server's -- which runs
        // UTC and would call an order that just landed "yesterday", letting a reference match while the named day has
        // passed (or hold it while it has not).
        private static DateOnly LocalDay(DateTimeOffset at) => DateOnly.FromDateTime(at.ToOffset(LocalOffset).DateTime);

        // The business's bKash number also takes license renewals and subscriptions, and each of
        // those systems checks its reference alone -- so a reference must be unused ACROSS them too: one bKash
        // payment applied to two Hardware products (or a product and a license) would record two sales against money
        // that arrived once.
        // A cancelled order's reference is free to use again -- a cancelled order never reserved it.
        private async Task<bool> TrxUsedAsync(string trx, CancellationToken ct) =>
            await _db.HardwareOrders.AnyAsync(o => o.TrxId == trx && o.Status != HardwareOrderStatus.Cancelled && o.Status != HardwareOrderStatus.Rejected, ct) ||
            await _db.DesktopLicensePayments.AnyAsync(p => p.Reference == trx && p.Status != PaymentVerificationStatus.Rejected, ct) ||
            await _db.SubscriptionPayments.AnyAsync(p => p.TrxId == trx && p.Status != PaymentVerificationStatus.Rejected, ct);

        // == products + bundles ==

        private async Task<Result<string>> UniqueSlugAsync(string? wanted, string name, Guid? productId, Guid? bundleId, CancellationToken ct)
        {
            string slug = Slugify(string.IsNullOrWhiteSpace(wanted) ? name : wanted);
            // Text with no ASCII letters or digits, such as a Bengali-only name, slugifies to
            // nothing, so it gets a random "item-" suffix instead.
            if (slug.Length == 0) slug = "item-" + Guid.NewGuid().ToString("N")[..8];
            // A product and a bundle share one address space, so the slug is checked against both
            // tables; the record's own id is excluded so that it can keep its slug.
            bool taken = await _db.HardwareProducts.AnyAsync(p => p.Slug == slug && p.Id != productId, ct) ||
                         await _db.HardwareBundles.AnyAsync(b => b.Slug == slug && b.Id != bundleId, ct);
            // This check is separate from the later save, so two saves made together can both pass
            // it.
            return taken ? Error.Conflict("Another product or bundle already uses that web address.") : Result.Success(slug);
        }

        internal static string Slugify(string text)
        {
            var sb = new StringBuilder();
            // Only a-z and 0-9 are kept. Any run of other characters collapses to a single hyphen,
            // e.g. "  Core i5 / 16GB!" becomes "core-i5-16gb".
            foreach (char c in text.Trim().ToLowerInvariant())
            {
                if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
                else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            }
            string s = sb.ToString().Trim('-');
            // After cutting to 100 characters the result is trimmed again, so a slug never ends in
            // a hyphen left by the cut.
            return s.Length > 100 ? s[..100].Trim('-') : s;
        }

        private static Result<List<string>> CleanImages(List<string>? images)
        {
            var list = new List<string>();
            foreach (string raw in images ?? [])
            {
                string? c = Clean(raw, 500);
                if (c is null) continue;
                // RelativeToApp images are written as root-relative in a base-href page -- a post-base path is resolved
                // against the path AFTER the base (Mastery19_27), so they must anchor at the site root, not at a shop page.
                if (!(c.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || c.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                      (c.StartsWith('/') && !c.StartsWith("//"))))
                    return Error.Validation("Images must be web addresses.");
                list.Add(c);
            }
            // The limit of 8 counts only the entries kept, because blank entries were already
            // dropped.
            return list.Count <= 8 ? Result.Success(list) : Error.Validation("At most 8 images.");
        }

        private static string? Clean(string? v, int max)
        {
            // Blank input becomes null and anything else is trimmed, then cut to max characters.
            string? t = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
            return t is null || t.Length <= max ? t : t[..max];
        }

        // A Bangladeshi mobile number: 11 digits, 01[3-9]. A country-code prefix (880) is accepted and normalised.
        internal static string? NormalizePhone(string raw)
        {
            // Every character that is not an ASCII digit is dropped, so "+880 1712-345678" becomes
            // "8801712345678" before the checks.
            string d = new((raw ?? "").Where(char.IsAsciiDigit).ToArray());
            // A 13-digit number with the 880 country code is rewritten to the local form, e.g.
            // 8801712345678 becomes 01712345678.
            if (d.StartsWith("880") && d.Length == 13) d = "0" + d[3..];
            return d.Length == 11 && d.StartsWith("01") && d[2] is >= '3' and <= '9' ? d : null;
        }

        /// <summary>
        /// This keeps the 3-digit prefix and the last 2 digits, e.g. 01712345678 becomes 017****78;
        /// anything shorter than 6 is fully hidden.
        /// </summary>
        private static string MaskPhone(string phone) => phone.Length < 6 ? "***" : phone[..3] + "****" + phone[^2..];

        // == mapping ==

        private static string StatusName(HardwareOrderStatus s) => s.ToString().ToLowerInvariant();

        /// <summary>
        /// InRepair is the one status with a snake_case wire name; every other status is simply
        /// lowercased.
        /// </summary>
        private static string ClaimName(HardwareClaimStatus s) =>
            s == HardwareClaimStatus.InRepair ? "in_repair" : s.ToString().ToLowerInvariant();

        /// <summary>
        /// The IsDefined check turns away numeric strings like "42", which TryParse would otherwise
        /// accept as an undefined status.
        /// </summary>
        private static HardwareOrderStatus? ParseStatus(string? s) =>
            Enum.TryParse(s, true, out HardwareOrderStatus status) && Enum.IsDefined(status) ? status : null;

        /// <summary>
        /// Any option other than Full or Partial is shown as "cod".
        /// </summary>
        private static string OptionName(HardwarePaymentOption o) => o switch
        {
            HardwarePaymentOption.FullAdvance => "full",
            HardwarePaymentOption.PartialAdvance => "partial",
            _ => "cod"
        };

        private async Task<Dictionary<Guid, string>> PlanNamesAsync(IEnumerable<HardwareBundle> bundles, CancellationToken ct)
        {
            List<Guid> ids = bundles.Where(b => b.PlanId.HasValue).Select(b => b.PlanId!.Value).Distinct().ToList();
            // With no plan ids there is nothing to look up, so the database query is skipped.
            if (ids.Count == 0) return new Dictionary<Guid, string>();
            return await _db.Plans.AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        }

        private static HardwareProductDto ToDto(HardwareProduct p) =>
            new(p.Id, p.Kind, p.Name, p.NameBn, p.Slug, p.Description, p.DescriptionBn, p.Images, p.Price, p.ListPrice,
                p.StockOnHand, p.StockOnHand > 0, p.Warranty, p.WarrantyBn, p.Specs, p.AdvanceAmount, p.IsActive, p.IsPublic,
                p.SortOrder, null, p.WarrantyMonths);

        /// <summary>
        /// CostPrice is added only in the admin view; the public DTO leaves it empty.
        /// </summary>
        private static HardwareProductDto ToAdminDto(HardwareProduct p) => ToDto(p) with { CostPrice = p.CostPrice };

        /// <summary>
        /// EndsOn counts as still covered on that day itself, and the days left never drop below
        /// zero.
        /// </summary>
        private static HardwareWarrantyDto ToDto(HardwareWarranty w, DateOnly today) =>
            new(w.Id, w.OrderId, w.OrderNumber, w.ProductId, w.ProductName, w.SerialNumber, w.CustomerName, w.CustomerPhone,
                w.Months, w.StartsOn, w.EndsOn, w.EndsOn >= today, Math.Max(0, w.EndsOn.DayNumber - today.DayNumber),
                w.Claims.Count(c => c.Status is HardwareClaimStatus.Open or HardwareClaimStatus.InRepair),
                w.Claims.OrderByDescending(c => c.CreatedAtUtc)
                    .Select(c => new HardwareClaimDto(c.Id, ClaimName(c.Status), c.Problem, c.Resolution, c.RepairCost, c.CreatedAtUtc, c.ResolvedAtUtc))
                    .ToList());

        private static HardwareBundleDto ToDto(HardwareBundle b, IReadOnlyDictionary<Guid, string> plans)
        {
            List<HardwareBundleItemDto> items = b.Items.OrderBy(i => i.Product?.Name).Select(i => ToDto(i)).ToList();
            // A bundle is only as available as its scarcest active product allows.
            int available = b.Items.Count != 0 && !b.Items.Any(i => i.Product is null || !i.Product.IsActive)
                ? b.Items.Min(i => i.Product!.StockOnHand / Math.Max(1, i.Quantity))
                : 0;
            // Any kind other than Package is labelled "combo".
            return new(b.Id, b.Kind == HardwareBundleKind.Package ? "package" : "combo", b.Name, b.NameBn, b.Slug,
                b.Description, b.DescriptionBn, b.Images, b.Price, b.ListPrice, b.AdvanceAmount, b.IsActive, b.IsPublic,
                b.SortOrder, b.SoftwareKind, b.PlanId,
                b.PlanId is { } planId && plans.TryGetValue(planId, out string? planName) ? planName : null,
                b.BillingCycle?.ToString().ToLowerInvariant(), items, available);
        }

        /// <summary>A bundle item with its product's name, first image and stock.</summary>
        private static HardwareBundleItemDto ToDto(HardwareBundleItem i) =>
            new(i.ProductId, i.Product?.Name ?? "", i.Product?.NameBn, i.Quantity,
                i.Product?.Images.FirstOrDefault(), i.Product?.StockOnHand ?? 0);

        private static HardwareOrderLineDto ToDto(HardwareOrderLine l) =>
            new(l.Id, l.Kind, l.ProductId, l.BundleId, l.Name, l.NameBn, l.UnitPrice, l.Quantity, l.LineTotal,
                l.SoftwareKind, l.PlanCode, l.PlanName, l.BillingCycle?.ToString().ToLowerInvariant(), null);

        /// <summary>
        /// Profit is shown only when the costing is complete and the shipping cost is known, e.g.
        /// 5000 - 3800 - 150 = 1050; otherwise it is null.
        /// </summary>
        private static HardwareOrderDto ToDto(HardwareOrder o) =>
            new(o.Id, o.Number, StatusName(o.Status), o.CustomerName, o.CustomerPhone, o.CustomerEmail, o.Address, o.District,
                o.InsideDhaka, o.Note, OptionName(o.PaymentOption), o.Subtotal, o.DeliveryCharge, o.Total, o.AdvanceDue,
                o.BalanceOnDelivery, o.CurrencyCode, o.PayMethodLabel, o.TrxId, o.SenderNumber, o.StockTaken, o.SubmittedAtUtc,
                o.ConfirmedAtUtc, o.ShippedAtUtc, o.DeliveredAtUtc, o.ClosedAtUtc, o.CloseReason, o.ShippingNote,
                o.Lines.Select(l => ToDto(l)).ToList(), o.CostTotal, o.ShippingCost,
                o.CostComplete && o.ShippingCost is { } shipping ? o.Total - o.CostTotal - shipping : null,
                o.SerialsJson is null
                    ? null
                    : (JsonSerializer.Deserialize<Dictionary<Guid, List<string>>>(o.SerialsJson, Json) ?? new())
                        .ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value),
                null);

        private static HardwareOrderPlacedDto ToPlaced(HardwareOrder o) =>
            new(o.Id, o.Number, o.LookupCode, StatusName(o.Status), o.Total, o.AdvanceDue, o.BalanceOnDelivery);

        private static ConversionSubject Subject(HardwareOrder o)
        {
            // No Json options are passed here, unlike the other deserialisations in this file.
            DesktopOrderTracking? t = o.AttributionJson is null ? null : JsonSerializer.Deserialize<DesktopOrderTracking>(o.AttributionJson);
            return new ConversionSubject(null, o.CustomerEmail, o.CustomerPhone, t?.Fbp, t?.Fbc, t?.UserAgent, t?.IpAddress,
                t?.SourceUrl, t?.GaClientId, null, null, null);
        }
    }
}
