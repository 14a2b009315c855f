namespace BusinessPlatform.Domain.Enums;

/// <summary>Which platform purchase a coupon may discount. Flags keep one
/// coupon able to serve plan upgrades, licensed add-ons, or both.</summary>
[Flags]
public enum CouponScope
{
    /// <summary>
    /// Both is Plans | Licences, so testing either flag on Both succeeds.
    /// </summary>
    Plans = 1,
    Licences = 2,
    Both = 3
}
