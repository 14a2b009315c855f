/*
 * Coupon maintenance shares one SaveSalesCoupon input for create and update; CheckAsync takes a
 * CouponCheckInput and returns a CouponCheckResult, and RedemptionsAsync lists one coupon's
 * redemptions by its id.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Sales;

/// <summary>Sales coupons — maintenance, checking at the till, and redemption history.</summary>
public interface ISalesCouponService
{
    Task<IReadOnlyList<SalesCouponDto>> ListAsync(CancellationToken ct);
    Task<Result<SalesCouponDto>> CreateAsync(SaveSalesCoupon input, CancellationToken ct);
    Task<Result<SalesCouponDto>> UpdateAsync(Guid id, SaveSalesCoupon input, CancellationToken ct);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
    Task<Result<CouponCheckResult>> CheckAsync(CouponCheckInput input, CancellationToken ct);
    Task<IReadOnlyList<CouponRedemptionRow>> RedemptionsAsync(Guid couponId, CancellationToken ct);
}
