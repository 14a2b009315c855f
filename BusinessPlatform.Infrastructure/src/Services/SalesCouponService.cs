using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Coupon master administration + redemption report + the live checker. Usage is
/// read from live bills (<c>SalesInvoice.CouponId</c>) and their returns, so list usage and
/// the report read live consumption — no counter to drift.</summary>
public sealed class SalesCouponService : ISalesCouponService
{
    private readonly AppDbContext _db;

    public SalesCouponService(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<SalesCouponDto>> ListAsync(CancellationToken ct)
    {
        var coupons = await _db.SalesCoupons.AsNoTracking()
            .OrderByDescending(c => c.CreatedAtUtc).ToListAsync(ct);
        // A single grouped pass for all coupons, rather than one query per coupon.
        var usage = await UsageAsync(null, ct);
        return coupons.Select(c => usage.TryGetValue(c.Id, out var u)
            ? Map(c, u.Used, u.Given, u.Reversed)
            : Map(c, 0, 0m, 0m)).ToList();
    }

    public async Task<Result<SalesCouponDto>> CreateAsync(SaveSalesCoupon input, CancellationToken ct)
    {
        var invalid = await ValidateAsync(input, null, ct);
        // Validation runs before the entity is built, so a rejected input adds nothing to the
        // context.
        if (invalid.IsFailure) return invalid.Error;

        var coupon = new SalesCoupon();
        Apply(coupon, input);
        _db.SalesCoupons.Add(coupon);
        await _db.SaveChangesAsync(ct);
        return Map(coupon, 0, 0m, 0m);
    }

    public async Task<Result<SalesCouponDto>> UpdateAsync(Guid id, SaveSalesCoupon input, CancellationToken ct)
    {
        var coupon = await _db.SalesCoupons.FirstOrDefaultAsync(x => x.Id == id, ct);
        // The lookup is tracked, so Apply's changes are saved by SaveChangesAsync with no explicit
        // Update.
        if (coupon is null) return Error.NotFound("Coupon not found.");

        var invalid = await ValidateAsync(input, id, ct);
        if (invalid.IsFailure) return invalid.Error;

        Apply(coupon, input);
        await _db.SaveChangesAsync(ct);
        // Usage is reloaded for this one coupon so the returned figures match the list view
        // instead of resetting to zero after an edit.
        var usage = await UsageAsync(id, ct);
        return usage.TryGetValue(id, out var u) ? Map(coupon, u.Used, u.Given, u.Reversed) : Map(coupon, 0, 0m, 0m);
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var coupon = await _db.SalesCoupons.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (coupon is null) return Result.Failure(Error.NotFound("Coupon not found."));

        // Soft delete: the row stays so bills that reference the coupon keep their link and the
        // report can still find them. It is also deactivated.
        coupon.IsDeleted = true;
        coupon.IsActive = false;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<Result<CouponCheckResult>> CheckAsync(CouponCheckInput input, CancellationToken ct)
    {
        // The walk-in default for a dialog with no party yet — so a walk-in-only coupon can be
        // checked before one is chosen.
        var party = input.PartyId is { } pid
            ? await _db.Parties.AsNoTracking().Where(p => p.Id == pid)
                .Select(p => new { p.Id, p.IsSystemWalkIn }).FirstOrDefaultAsync(ct)
            : await _db.Parties.AsNoTracking().Where(p => p.IsSystemWalkIn)
                .Select(p => new { p.Id, p.IsSystemWalkIn }).FirstOrDefaultAsync(ct);

        // Prospective redemption of THIS bill's existing coupon (the edit dialog) must NOT
        // count the bill's own redemption against its per-customer limit — the effective
        // coupon is put back if the bill stops using it. A brand-new bill has no existing
        // redemption to put back.
        var allowance = input.CorrectingInvoiceId is { } correctingId && party is not null
            ? await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.Id == correctingId && i.Status != DocumentStatus.Cancelled)
                .Select(i => new { i.PartyId, i.CouponId, i.CouponDiscount })
                .FirstOrDefaultAsync(ct)
            : null;
        (Guid Id, decimal Amount)? existing = allowance is { CouponId: { } cid } && allowance.PartyId == party!.Id
            ? (cid, allowance.CouponDiscount)
            : null;

        // Advisory check — does NOT count as a redemption.
        var eval = await CouponRules.EvaluateAsync(
            _db, input.Code, input.BillAmount, party?.Id ?? Guid.Empty, party?.IsSystemWalkIn ?? true, false, ct,
            keep: existing);
        // Rule failures such as an expired, inactive or over-limit code come back as the error,
        // without a discount.
        if (eval.IsFailure) return eval.Error;

        var (c, discount) = eval.Value;
        return new CouponCheckResult(c.Id, c.Code, c.Description, discount, c.DiscountType, c.Value,
            c.MaxDiscount, c.MinPurchase ?? 0m);
    }

    /// <summary>Field rules for Create AND Update.</summary>
    private async Task<Result> ValidateAsync(SaveSalesCoupon input, Guid? id, CancellationToken ct)
    {
        // Normalizing first means the length check and the uniqueness check apply to the same
        // value that Apply stores.
        var code = CouponRules.Normalize(input.Code);
        if (code.Length is < 3 or > 40)
            return Result.Failure(Error.Validation("The code must be 3–40 characters."));
        if (input.Value <= 0)
            return Result.Failure(Error.Validation("The discount must be more than zero."));
        // A fixed-amount discount has no upper bound here; only percentages are held to 100.
        if (input.DiscountType == CouponDiscountType.Percent && input.Value > 100m)
            return Result.Failure(Error.Validation("A percentage discount cannot be more than 100%."));
        // A null cap passes; a cap of zero is allowed here and later stored as no cap.
        if (input.MaxDiscount is < 0)
            return Result.Failure(Error.Validation("The maximum discount cannot be negative."));
        if (input.MinPurchase < 0)
            return Result.Failure(Error.Validation("The minimum bill cannot be negative."));
        // Null limits mean unlimited and pass; only a set value below 1 is rejected.
        if (input.UsageLimit is < 1 || input.PerCustomerLimit is < 1)
            return Result.Failure(Error.Validation("Usage limits must be at least 1 (leave empty for unlimited)."));
        // Either date may be open; the order is checked only when both are set.
        if (input.StartsOn is { } s && input.EndsOn is { } e && e < s)
            return Result.Failure(Error.Validation("The end date is before the start date."));

        // The code is compared after normalizing, and the coupon being edited is excluded so it
        // can keep its own code. On create the id is null, so every existing coupon counts,
        // including soft-deleted ones.
        if (await _db.SalesCoupons.AnyAsync(c => c.Code == code && c.Id != id, ct))
            return Result.Failure(Error.Conflict($"A coupon with code '{code}' already exists."));
        return Result.Success();
    }

    private static void Apply(SalesCoupon c, SaveSalesCoupon input)
    {
        c.Code = CouponRules.Normalize(input.Code);
        // Blank or whitespace-only descriptions are stored as null, not as empty text.
        c.Description = string.IsNullOrWhiteSpace(input.Description) ? null : input.Description.Trim();
        c.DiscountType = input.DiscountType;
        c.Value = input.Value;
        // The cap only means something for a percentage discount.
        c.MaxDiscount = input.DiscountType == CouponDiscountType.Percent && input.MaxDiscount is > 0 ? input.MaxDiscount : null;
        c.MinPurchase = input.MinPurchase;
        c.StartsOn = input.StartsOn;
        c.EndsOn = input.EndsOn;
        c.UsageLimit = input.UsageLimit;
        c.PerCustomerLimit = input.PerCustomerLimit;
        c.IsActive = input.IsActive;
    }

    /// <summary>Gross consumption per coupon from LIVE bills (Deleted bills don't count):
    /// redemptions, given out, and reversed through live returns.</summary>
    private async Task<Dictionary<Guid, (int Used, decimal Given, decimal Reversed)>> UsageAsync(Guid? only, CancellationToken ct)
    {
        // Shared by both queries below, so the returns join sees the same live, coupon-bearing
        // bills (optionally one coupon) as the grouped totals.
        var bills = _db.SalesInvoices.AsNoTracking()
            .Where(i => i.CouponId != null && i.Status != DocumentStatus.Cancelled
                        && (only == null || i.CouponId == only));
        var grouped = await bills
            .GroupBy(i => i.CouponId!.Value)
            .Select(g => new { Id = g.Key, Count = g.Count(), Total = g.Sum(x => x.CouponDiscount) })
            .ToListAsync(ct);

        // Deleted returns don't count (they never happened); a reversal counts against the
        // coupon of the bill it returns.
        var reversed = await (
                from r in _db.SalesReturns.AsNoTracking().Where(live => live.Status != DocumentStatus.Cancelled)
                join i in bills on r.SalesInvoiceId equals (Guid?)i.Id
                where r.Status != DocumentStatus.Cancelled && r.CouponReversed > 0
                group r.CouponReversed by i.CouponId!.Value into g
                select new { Id = g.Key, Total = g.Sum() })
            .ToDictionaryAsync(x => x.Id, x => x.Total, ct);

        // Only coupons with at least one live bill get an entry; a coupon whose bills are all
        // Deleted is absent and callers fall back to zero usage. A coupon with no live return gets
        // 0 reversed.
        return grouped.ToDictionary(g => g.Id, g => (g.Count, g.Total, reversed.GetValueOrDefault(g.Id)));
    }

    /// <summary>The redemption report: every bill that used the coupon (a Deleted bill shows
    /// nothing given; hard cap of 500 rows), with gross (given), reversed (returned) and the
    /// net actually given, per bill.</summary>
    public async Task<IReadOnlyList<CouponRedemptionRow>> RedemptionsAsync(Guid couponId, CancellationToken ct)
    {
        // Deleted bills are kept in the rows (unlike usage) so the report still lists them; only
        // their amounts are zeroed below. The 500-row cap applies after newest-first ordering, so
        // the oldest bills drop off.
        var rows = await _db.SalesInvoices.AsNoTracking()
            .Join(_db.PartiesForDocuments.AsNoTracking(), i => i.PartyId, p => p.Id, (i, p) => new { i, p })
            .Where(x => x.i.CouponId == couponId)
            .OrderByDescending(x => x.i.Date).ThenByDescending(x => x.i.CreatedAtUtc)
            .Select(x => new
            {
                x.i.Id, x.i.Number, x.i.Date, Party = x.p.Name,
                x.i.GrandTotal, Coupon = x.i.CouponDiscount, x.i.Status
            })
            .Take(500)
            .ToListAsync(ct);

        // Deleted returns don't count.
        var ids = rows.Select(r => r.Id).ToList();
        // Only the returns of the rows already fetched are summed, so the cap above also bounds
        // this lookup.
        var reversed = await _db.SalesReturns.AsNoTracking()
            .Where(live => live.Status != DocumentStatus.Cancelled)
            .Where(r => r.SalesInvoiceId != null && ids.Contains(r.SalesInvoiceId.Value)
                && r.Status != DocumentStatus.Cancelled)
            .GroupBy(r => r.SalesInvoiceId!.Value)
            .Select(g => new { Id = g.Key, Total = g.Sum(x => x.CouponReversed) })
            .ToDictionaryAsync(x => x.Id, x => x.Total, ct);

        // Net is given minus reversed per bill, e.g. 50 given and 20 reversed through returns
        // gives a net of 30. A Deleted bill shows 0 / 0 / 0 even if live returns still point at
        // it.
        return rows.Select(r =>
        {
            var given = r.Status == DocumentStatus.Cancelled ? 0m : r.Coupon;
            var rev = r.Status == DocumentStatus.Cancelled ? 0m : reversed.GetValueOrDefault(r.Id);
            return new CouponRedemptionRow(r.Id, r.Number, r.Date, r.Party, r.GrandTotal,
                given, rev, given - rev, r.Status.ToString());
        }).ToList();
    }

    private static SalesCouponDto Map(SalesCoupon c, int used, decimal given, decimal reversed)
        => new(c.Id, c.Code, c.Description, c.DiscountType, c.Value, c.MaxDiscount, c.MinPurchase ?? 0m,
            c.StartsOn, c.EndsOn, c.UsageLimit, c.PerCustomerLimit, c.IsActive, used, given, c.CreatedAtUtc,
            reversed, given - reversed);
}
