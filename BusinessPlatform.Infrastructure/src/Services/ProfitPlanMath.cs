/*
 * Pure arithmetic for a profit plan, with no database access or shared state: margin on sales, the
 * sales needed to reach a target profit, splitting a total across days by weight, weekday weights
 * derived from past daily sales, and a three-way pace label.
 */
namespace BusinessPlatform.Infrastructure.Services;

/// <summary>損益計畫的純計算。無副作用、無 I/O。</summary>
public static class ProfitPlanMath
{
    public const decimal MinWeight = 0.5m;
    public const decimal MaxWeight = 2.0m;
    public const decimal MinPace = 0.6m;
    public const decimal MaxPace = 1.6m;

    /// <summary>毛利率；沒營收就沒有毛利率。</summary>
    public static decimal? Margin(decimal sales, decimal goodsCost)
        => sales <= 0 ? null : (sales - goodsCost) / sales;

    /// <summary>要達成目標利益需要的營收。</summary>
    public static decimal RequiredSales(decimal targetProfit, decimal expenses, decimal otherIncome, decimal margin)
    {
        // With a margin of zero or below, no sales volume can close the gap, so 0 is returned
        // instead of dividing.
        if (margin <= 0) return 0;
        var gap = targetProfit + expenses - otherIncome;
        // Rounded up so the result is enough. Example: target 100000, expenses 50000, other income
        // 10000, margin 0.4 gives a gap of 140000 and 350000 in sales.
        return gap <= 0 ? 0 : Math.Ceiling(gap / margin);
    }

    /// <summary>把總量按權重分給各天。</summary>
    /// <remarks>
    /// 先把總量取整，再用最大餘數法補滿，
    /// 讓每一天的計畫值都是整數，加總仍等於總量。
    /// </remarks>
    public static decimal[] Allocate(decimal total, IReadOnlyList<decimal> weights)
    {
        var result = new decimal[weights.Count];
        var sum = weights.Sum();
        // A non-positive total or weight sum returns all zeros, one per weight.
        if (total <= 0 || sum <= 0) return result;
        // Rounded away from zero, so 10.5 becomes 11.
        total = Math.Round(total, 0, MidpointRounding.AwayFromZero);

        var fractions = new (int Index, decimal Fraction)[weights.Count];
        decimal allocated = 0;
        for (var i = 0; i < weights.Count; i++)
        {
            // Example: total 10 with weights 1, 1, 1 gives 3.33 each; the floors sum to 9, and the
            // remainder of 1 goes to index 0 on the tie, giving 4, 3, 3.
            var raw = total * weights[i] / sum;
            result[i] = Math.Floor(raw);
            allocated += result[i];
            fractions[i] = (i, raw - result[i]);
        }
        var remainder = (int)(total - allocated);
        // 餘數優先給小數部分大的日子（同分時給靠前的），權重為零的日子不分
        foreach (var (index, _) in fractions.Where(f => weights[f.Index] > 0)
                                            .OrderByDescending(f => f.Fraction)
                                            .ThenBy(f => f.Index)
                                            .Take(remainder))
            result[index] += 1;
        return result;
    }

    /// <summary>
    /// 由同期實績推算星期權重。樣本不足回 null，由呼叫端退回人工。
    /// </summary>
    /// <remarks>
    /// 只計營業日，扣掉每週公休與臨時公休。
    /// 某個星期完全沒有營業日時，該星期權重維持 0。
    /// </remarks>
    public static WeekdayProfile? Profile(
        IReadOnlyDictionary<DateOnly, decimal> dailySales,
        DateOnly from, DateOnly to,
        IReadOnlyCollection<DayOfWeek> weeklyOff,
        IReadOnlySet<DateOnly>? closedDates = null)
    {
        // At least 28 days, counted inclusively, are required.
        if (to < from || (to.DayNumber - from.DayNumber + 1) < 28) return null;

        var total = new decimal[7];
        var counts = new int[7];
        var workingDays = 0;
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            if (weeklyOff.Contains(d.DayOfWeek)) continue;
            if (closedDates is not null && closedDates.Contains(d)) continue;
            // A day with no sales entry counts as zero and still enters the weekday's average, but
            // only days with sales above zero count toward the 10-day minimum.
            var s = dailySales.GetValueOrDefault(d);
            total[(int)d.DayOfWeek] += s;
            counts[(int)d.DayOfWeek]++;
            if (s > 0) workingDays++;
        }
        if (workingDays < 10) return null;

        var average = new decimal[7];
        for (var i = 0; i < 7; i++)
            average[i] = counts[i] > 0 ? total[i] / counts[i] : 0;

        // Weekdays with no open day are left out of the week average and keep weight 0.
        var active = Enumerable.Range(0, 7).Where(i => counts[i] > 0).ToList();
        if (active.Count == 0) return null;
        var weekAverage = active.Average(i => average[i]);
        if (weekAverage <= 0) return null;

        var weight = new decimal[7];
        // Each weight is the weekday average over the week average, clamped to 0.5–2.0. Example:
        // week average 1000 and Saturday 2500 gives 2.5, clamped to 2.0.
        foreach (var i in active)
            weight[i] = Math.Clamp(average[i] / weekAverage, MinWeight, MaxWeight);
        return new WeekdayProfile(average, weight);
    }

    /// <summary>累計實績是否跟得上。落在 ±3% 算「照目標」。</summary>
    public static string? Pace(decimal actual, decimal expected)
    {
        // Examples: ratio 1.03 gives "ahead", 0.98 "onTrack", and exactly 0.97 "behind".
        if (expected <= 0) return null;
        var ratio = actual / expected;
        return ratio >= 1.03m ? "ahead" : ratio > 0.97m ? "onTrack" : "behind";
    }
}

/// <summary>星期輪廓。索引即 DayOfWeek。</summary>
public sealed record WeekdayProfile(decimal[] Average, decimal[] Weight);
