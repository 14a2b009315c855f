using System;
using System.Collections.Generic;

namespace BusinessPlatform.Application.Hardware;

public sealed record HardwareWarrantyDto(
    Guid Id, Guid OrderId, long OrderNumber,
    Guid ProductId, string ProductName, string SerialNumber,
    string CustomerName, string CustomerPhone,
    int Months, DateOnly StartsOn, DateOnly EndsOn,
    bool Active, int DaysLeft, int OpenClaims,
    IReadOnlyList<HardwareClaimDto> Claims);

public sealed record HardwareClaimDto(
    Guid Id, string Status, string Problem, string Resolution,
    decimal RepairCost, DateTimeOffset OpenedAtUtc, DateTimeOffset? ResolvedAtUtc);

public sealed record SetHardwareSerialInput(string SerialNumber);
public sealed record OpenHardwareClaimInput(string Problem);
public sealed record UpdateHardwareClaimInput(string Status, string Resolution, decimal RepairCost);

/// <summary>
/// منطق التكلفة والضمان الخالص — لا يمس القاعدة.
/// </summary>
public static class HardwareCosting
{
    /// <summary>متوسّط مرجّح عند الوارد: نحسب من الكمية التاريخية (مجموع الوارد زائداً الرصيد الحالي).</summary>
    public static decimal Average(int onHand, decimal cost, int qty, decimal unitCost)
    {
        // Negative stock counts as zero.
        var historic = Math.Max(0, onHand) + qty;
        // Zero or negative incoming quantity with no stock keeps the current cost and avoids
        // dividing by zero.
        if (historic <= 0) return cost;
        // With no stock on hand, the old cost carries no weight.
        if (onHand <= 0) return Math.Round(unitCost, 4, MidpointRounding.AwayFromZero);
        // Example: 10 at 5 plus 30 at 7 gives (50+210)/40 = 6.5.
        return Math.Round(
            ((decimal)onHand * cost + (decimal)qty * unitCost) / historic,
            4, MidpointRounding.AwayFromZero);
    }

    /// <summary>نهاية الضمان = بداية + أشهر — يوم قبل نفس اليوم (clamped لنهاية الشهر).</summary>
    public static DateOnly WarrantyEnds(DateOnly startsOn, int months)
    {
        var raw = startsOn.AddMonths(months);
        // AddMonths clamps to the month's last day; a clamped date stays as is, otherwise one day
        // is taken off. Example: Mar 15 + 12 months gives Mar 14 next year, while Jan 31 + 1 gives
        // Feb 28 in a non-leap year.
        return raw.Day < startsOn.Day ? raw : raw.AddDays(-1);
    }
}
