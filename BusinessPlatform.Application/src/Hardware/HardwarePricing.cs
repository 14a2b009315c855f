using BusinessPlatform.Domain.Hardware;

namespace BusinessPlatform.Application.Hardware;

/// <summary>One order line fed into the pricing calculation.</summary>
public sealed record HardwarePriceLine(decimal UnitPrice, int Quantity, decimal UnitAdvance);

/// <summary>
/// Order totals. AdvanceDue is what the customer pays now; BalanceOnDelivery
/// is what remains to be paid on delivery.
/// </summary>
public sealed record HardwareTotals(
    decimal Subtotal, decimal DeliveryCharge, decimal Total,
    decimal AdvanceDue, decimal BalanceOnDelivery);

/// <summary>
/// Pure order-totals math. 2-dp rounding, away from zero.
/// </summary>
public static class HardwarePricing
{
    /// <summary>
    /// Midpoints go away from zero, so 2.345 becomes 2.35.
    /// </summary>
    public static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    public static HardwareTotals Compute(
        IReadOnlyCollection<HardwarePriceLine> lines,
        bool insideDhaka,
        HardwarePaymentOption option,
        HardwareSettingsDto settings)
    {
        // Each line is rounded before summing, so the subtotal matches the per-line amounts shown.
        var subtotal = Round(lines.Sum(l => Round(l.UnitPrice * l.Quantity)));
        var delivery = Round(insideDhaka ? settings.DeliveryInsideDhaka : settings.DeliveryOutsideDhaka);
        var total = subtotal + delivery;

        // Advance prefers the summed per-unit advances, then DefaultAdvance, then the delivery
        // charge, capped at total. Example: advances 0, DefaultAdvance 0, delivery 60, total 40
        // gives 40.
        decimal advanceDue = option switch
        {
            HardwarePaymentOption.FullAdvance => total,
            HardwarePaymentOption.PartialAdvance =>
                Math.Min(
                    Round(lines.Sum(l => l.UnitAdvance * l.Quantity)) is var adv && adv > 0
                        ? adv
                        : (settings.DefaultAdvance > 0 ? Round(settings.DefaultAdvance) : delivery),
                    total),
            _ => 0m,
        };

        // BalanceOnDelivery is never negative, because advanceDue is at most total whenever total
        // is not negative.
        return new HardwareTotals(subtotal, delivery, total, advanceDue, total - advanceDue);
    }
}
