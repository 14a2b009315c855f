using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class StoreAdminService : IStoreAdminService
{
    private async Task<Result<StorefrontOrderDto>> ApplyOrderEditAsync(Guid id, UpdateStorefrontOrder input, CancellationToken ct)
    {
        // One writer at a time, so the stock check below still holds when the edit is saved.
        await StorefrontStock.LockAsync(_db, _db.CurrentBusinessId, ct);

        // Lines are included so they can be replaced below.
        var order = await _db.StorefrontOrders.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (order is null) return Result.Failure<StorefrontOrderDto>(Error.NotFound("Order not found."));
        // When the order is not editable, readOnly carries the error to return.
        if (!IsEditable(order, out var readOnly)) return Result.Failure<StorefrontOrderDto>(readOnly!.Value);

        if (input.Lines is not { Count: > 0 })
            return Result.Failure<StorefrontOrderDto>(Error.Validation("An order needs at least one item. Cancel it instead."));
        // The limit counts submitted lines before they are merged, not the lines that are finally
        // saved.
        if (input.Lines.Count > 100) return Result.Failure<StorefrontOrderDto>(Error.Validation("An order can have at most 100 items."));
        // A zero quantity would save a line that can never be fulfilled.
        if (input.Lines.Any(l => l.Qty <= 0))
            return Result.Failure<StorefrontOrderDto>(Error.Validation("Every quantity must be more than zero."));
        if (input.Lines.Any(l => l.Rate < 0))
            return Result.Failure<StorefrontOrderDto>(Error.Validation("A price can't be negative."));
        if (input.DiscountAmount < 0 || input.DeliveryCharge < 0 || input.OtherCharge < 0)
            return Result.Failure<StorefrontOrderDto>(Error.Validation("Discount and charges can't be negative."));
        if (input.TaxRate is < 0 or > 100)
            return Result.Failure<StorefrontOrderDto>(Error.Validation("VAT must be between 0 and 100%."));

        var ids = input.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Active products only, with the base unit's symbol for the line snapshot.
        var products = await _db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.IsActive)
            .Select(p => new { p.Id, p.Name, p.HasVariants, p.IsService, p.SecondaryUnitId, p.SecondaryUnitFactor,
                Unit = _db.Units.Where(u => u.Id == p.BaseUnitId).Select(u => u.Symbol).FirstOrDefault() })
            .ToDictionaryAsync(p => p.Id, ct);
        // Ids are de-duplicated first, so any missing or inactive product makes the counts differ.
        // Every later products[...] lookup relies on this check.
        if (products.Count != ids.Count)
            return Result.Failure<StorefrontOrderDto>(Error.Validation("A product on this order is no longer active."));

        // Lines group by product, variant, unit and rate. A row given in the secondary
        // unit carries that quantity and rate alongside, for the snapshot.
        var rows = new List<(Guid Product, Guid? Variant, decimal Qty, decimal Rate,
            decimal? SecondaryQty, decimal? SecondaryRate)>();
        // Rate is part of the key, so the same product and variant at two different prices stays
        // as two lines. Only lines with identical prices are merged.
        foreach (var g in input.Lines.GroupBy(l => (l.ProductId, l.VariantId, AsSecondary: l.SecondaryQty is not null, Rate: l.SecondaryRate ?? l.Rate)))
        {
            if (!g.Key.AsSecondary)
            {
                // The rate is identical across the group — it's part of the key.
                rows.Add((g.Key.ProductId, g.Key.VariantId, Math.Round(g.Sum(l => l.Qty), 4), g.Key.Rate, null, null));
                continue;
            }

            var p = products[g.Key.ProductId];
            // A factor of 1 or less would make the secondary unit no larger than the base unit.
            if (p.SecondaryUnitId is null || p.SecondaryUnitFactor <= 1)
                return Result.Failure<StorefrontOrderDto>(Error.Validation($"Pick a valid unit for '{p.Name}'."));
            // The secondary quantity keeps 3 decimals and the base quantity keeps 4, so a very
            // small secondary quantity divided by a large factor can round to zero.
            var secondaryQty = Math.Round(g.Sum(l => l.SecondaryQty ?? l.Qty), 3);
            // The line total is rounded once; the base-unit rate is derived from it.
            var altRate = g.Key.Rate;
            var lineTotal = Math.Round(secondaryQty * altRate, 2, MidpointRounding.AwayFromZero);
            var baseQty = Math.Round(secondaryQty / p.SecondaryUnitFactor, 4);
            // A secondary quantity that rounds to zero base units would save a line
            // that can never be fulfilled.
            if (baseQty == 0)
                return Result.Failure<StorefrontOrderDto>(Error.Validation("Every quantity must be more than zero."));
            // The base-unit rate is derived back from the rounded line total, so the base quantity
            // times the rate gives that total again. For example, 3 secondary units at 10.00 with
            // a factor of 12 gives a total of 30.00, a base quantity of 0.25 and a base rate of
            // 120.0000.
            rows.Add((g.Key.ProductId, g.Key.VariantId, baseQty, Math.Round(lineTotal / baseQty, 4), secondaryQty, altRate));
        }

        // A variant must be active and belong to the line's product.
        var variantIds = rows.Where(r => r.Variant is not null).Select(r => r.Variant!.Value).Distinct().ToList();
        // The query is skipped when no line names a variant.
        var variants = variantIds.Count == 0 ? new Dictionary<Guid, (Guid ProductId, string Name)>() : await _db.ProductVariants.AsNoTracking()
            .Where(v => variantIds.Contains(v.Id) && v.IsActive)
            .ToDictionaryAsync(v => v.Id, v => (v.ProductId, Name: v.VariantName ?? ""), ct);
        foreach (var r in rows)
        {
            var p = products[r.Product];
            if (r.Variant is { } vid && (!variants.TryGetValue(vid, out var v) || v.ProductId != p.Id))
                return Result.Failure<StorefrontOrderDto>(Error.Validation($"Pick a valid option for '{p.Name}'."));
            // A product with options must carry one, unless it's a service.
            if (r.Variant is null && p.HasVariants && !p.IsService)
                return Result.Failure<StorefrontOrderDto>(Error.Validation($"Pick an option (size / colour) for '{p.Name}'."));
        }

        // What other open orders already hold must leave room for this edit's lines;
        // this order's own hold is left out of the count.
        var deficit = await StorefrontStock.ShortAsync(_db, rows.Select(
                r => new StorefrontStock.Want(r.Product, r.Variant, r.Qty)).ToList(),
            exceptOrderId: order.Id, ct: ct);
        if (deficit.Count > 0)
        {
            var first = deficit.First();
            // The short item's name comes from the loaded products when it is there; otherwise it
            // is looked up, falling back to a generic label.
            var name = products.TryGetValue(first.Key.Item1, out var dp) ? dp.Name
                : await _db.Products.AsNoTracking().Where(p => p.Id == first.Key.Item1)
                    .Select(p => p.Name).FirstOrDefaultAsync(ct) ?? "an item";
            return Result.Failure<StorefrontOrderDto>(Error.Conflict(
                $"Not enough stock for '{name}': only {first.Value:0.###} left after other open orders."));
        }

        // The old lines go; the new set is rebuilt below.
        _db.StorefrontOrderLines.RemoveRange(order.Lines);
        // The tracked collection is emptied as well, so the subtotal below sums only the rebuilt
        // lines.
        order.Lines.Clear();

        // Lines are stored in product-name order.
        foreach (var r in rows.OrderBy(r => products[r.Product].Name))
        {
            var p = products[r.Product];
            var vname = r.Variant is { } vid ? variants[vid].Name : null;
            order.Lines.Add(new StorefrontOrderLine
            {
                StorefrontOrderId = order.Id,
                ProductId = r.Product,
                VariantId = r.Variant,
                // The picked option (a size, a colour) is shown with the product name
                // and also kept in VariantName.
                ProductName = vname is null ? p.Name : $"{p.Name} ({vname})",
                VariantName = vname,
                UnitSymbol = p.Unit,
                Qty = r.Qty,
                Rate = r.Rate,
                // Alternate-unit line, so it keeps the quantity and rate it was given in.
                SecondaryQty = r.SecondaryQty,
                SecondaryRate = r.SecondaryRate,
                LineTotal = Math.Round((r.SecondaryQty ?? r.Qty) * (r.SecondaryRate ?? r.Rate), 2, MidpointRounding.AwayFromZero),
            });
        }

        order.SubTotal = order.Lines.Sum(l => l.LineTotal);
        // Only an explicit false drops the coupon. A null KeepCoupon keeps it and re-checks it.
        if (input.KeepCoupon is false) { order.CouponCode = null; order.CouponDiscount = 0m; }
        else if (order.CouponCode is not null)
        {
            // The basket changed — re-run the coupon against the new subtotal instead of
            // keeping a discount for a smaller (or larger) order. Auto-apply semantics: if
            // it no longer qualifies, keep the discount but never exceed the new subtotal.
            var recheck = await CouponRules.EvaluateAsync(_db, order.CouponCode, order.SubTotal, order.PartyId, false, false, ct);
            // The second item of a successful re-check is taken as the new coupon discount.
            order.CouponDiscount = recheck.IsSuccess ? recheck.Value.Item2 : Math.Min(order.CouponDiscount, order.SubTotal);
        }
        var discount = Math.Round(input.DiscountAmount, 2);
        // The coupon discount is applied first, so the manual discount may take the order only
        // down to zero, never below it.
        if (discount > order.SubTotal - order.CouponDiscount)
            return Result.Failure<StorefrontOrderDto>(Error.Validation("The discount cannot be more than the order's own value."));
        order.DiscountAmount = discount;
        order.DeliveryCharge = Math.Round(input.DeliveryCharge, 2);
        order.OtherCharge = Math.Round(input.OtherCharge, 2);
        // The label is trimmed and then cut to at most 60 characters; blank input clears it.
        order.OtherChargeLabel = string.IsNullOrWhiteSpace(input.OtherChargeLabel) ? null : input.OtherChargeLabel.Trim()[..Math.Min(60, input.OtherChargeLabel.Trim().Length)];
        order.TaxRate = input.TaxRate is null ? null : Math.Round(input.TaxRate.Value, 4);
        // A null address leaves the stored one as it is, while a blank one clears it. The note
        // below follows the same rule.
        if (input.DeliveryAddress is not null)
            order.DeliveryAddress = string.IsNullOrWhiteSpace(input.DeliveryAddress) ? null : input.DeliveryAddress.Trim()[..Math.Min(300, input.DeliveryAddress.Trim().Length)];
        if (input.Note is not null)
            order.Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim()[..Math.Min(500, input.Note.Trim().Length)];

        // Totals are recalculated after every line, discount, charge and tax field is set, and
        // before saving.
        await RecalcAsync(order, await _settings.GetAsync(ct), ct);

        await _db.SaveChangesAsync(ct);
        return Result.Success(await MapAsync(order, ct));
    }
}
