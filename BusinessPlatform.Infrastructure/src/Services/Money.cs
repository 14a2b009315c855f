using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Decimal rounding to poisha/sen precision (2 dp), away from zero, so amounts carry no
/// floating-point drift.
/// </summary>
internal static class Money
{
    /// <summary>
    /// Midpoints move away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35. The default
    /// banker's rounding would give 2.34.
    /// </summary>
    public static decimal ToPoisha(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    /// <summary>Round each leg's amount to 2 dp (used to keep the posting balanced after rounding).</summary>
    public static IReadOnlyList<SalesPaymentInput>? ToPoisha(IReadOnlyList<SalesPaymentInput>? legs)
        => legs?.Select(p => p with { Amount = ToPoisha(p.Amount) }).ToList();
}
