/*
 * Builds courier analytics for delivered parcels: a per-district breakdown for a date range, and a
 * monthly COD amount and delivery-count forecast. The forecast loads delivered consignments once
 * and buckets them into months through ToDhakaDate. It then fits a recency-weighted line over up
 * to six completed months and scores that line by leave-one-out error. It projects three months
 * ahead with a damped, decaying trend and optional per-calendar-month factors. That one history
 * list feeds the displayed months, the fit and the seasonal pass alike.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Courier;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// F-commerce analytics aggregations.
/// </summary>
public sealed partial class FCommerceAnalyticsService : IFCommerceAnalyticsService
{
    /// <summary>
    /// Districts that are null or empty merge into "Unknown", and only the 100 districts with the
    /// most parcels are returned.
    /// </summary>
    public async Task<IReadOnlyList<DistrictRowDto>> DistrictsAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Terminal counts parcels with a final outcome. The nullable cast lets a district with no
        // delivered parcels sum to 0.
        var rows = await InRange(from, to)
            .GroupBy(c => c.District == null || c.District == "" ? "Unknown" : c.District)
            .Select(g => new
            {
                District = g.Key,
                Parcels = g.Count(),
                Delivered = g.Count(x => x.Outcome == CourierOutcome.Delivered),
                Terminal = g.Count(x => x.Outcome == CourierOutcome.Delivered
                                     || x.Outcome == CourierOutcome.Returned
                                     || x.Outcome == CourierOutcome.Cancelled
                                     || x.Outcome == CourierOutcome.Refunded),
                Collected = g.Where(x => x.Outcome == CourierOutcome.Delivered).Sum(x => (decimal?)x.CodAmount) ?? 0m,
            })
            .OrderByDescending(x => x.Parcels)
            .Take(100)
            .ToListAsync(ct);

        // Success rate is delivered over terminal parcels, so 30 delivered of 40 terminal gives
        // 75. A district with no terminal parcels reports 0 instead of dividing by zero.
        return rows.Select(r => new DistrictRowDto(r.District, r.Parcels, r.Delivered,
            r.Terminal == 0 ? 0d : r.Delivered * 100d / r.Terminal, r.Collected)).ToList();
    }

    public async Task<ForecastDto> ForecastAsync(CancellationToken ct)
    {
        // Load the delivered parcels once and group them by month in memory.
        var delivered = await _db.CourierConsignments.AsNoTracking()
            .Where(c => c.Outcome == CourierOutcome.Delivered && c.OrderedAt != null)
            .Select(c => new { At = c.OrderedAt!.Value, c.CodAmount })
            .ToListAsync(ct);

        // Buckets are keyed by the year and month of ToDhakaDate's day and sorted oldest first, so
        // list index order is chronological for every later step.
        var history = delivered
            .GroupBy(x => { var day = ToDhakaDate(x.At); return new { Y = day.Year, M = day.Month }; })
            .Select(g => new
            {
                g.Key.Y,
                g.Key.M,
                Cod = g.Sum(x => x.CodAmount),
                Delivered = g.Count(),
            })
            .OrderBy(x => x.Y).ThenBy(x => x.M)
            .ToList();
        // Keeps the latest twelve months for the shown history. The seasonal step uses every month,
        // so a calendar month can gather more than one sample.
        var shown = history.Count > 12 ? history.TakeLast(12).ToList() : history;

        var historyDto = shown.Select(h => new ForecastMonthDto(
            $"{h.Y}-{h.M:D2}", h.Cod, h.Delivered)).ToList();

        // Uses the same helper as the buckets, so the current month compares equal to its bucket
        // key.
        var todayDhaka = FCommerceAnalyticsService.ToDhakaDate(DateTimeOffset.UtcNow);
        // Fit on completed months only — drop the current (partial) one when present
        var fit = history.Where(h => !(h.Y == todayDhaka.Year && h.M == todayDhaka.Month))
            .TakeLast(6).ToList();

        // Fewer than two completed months, including no data at all, returns only the history with
        // model "insufficient". This guard also stops the later history[history.Count - 1] reads
        // from running on an empty list.
        if (fit.Count < 2)
            return new ForecastDto(historyDto, Array.Empty<ForecastProjectionDto>(), "insufficient", 0d, false);
        var n = fit.Count;
        var x = new double[n];
        double xSum = 0;
        // Weights fall by 0.6 per month back from the newest fitted month. With n = 3 they are
        // 0.36, 0.6 and 1, summing to 1.96.
        for (var i = 0; i < n; i++) { x[i] = Math.Pow(0.6, n - 1 - i); xSum += x[i]; }
        // Weighted mean position: for those n = 3 weights it is (0.6 + 2) / 1.96 ≈ 1.33, pulled
        // toward the newest month.
        double meanX = 0; for (var i = 0; i < n; i++) meanX += x[i] * i; meanX /= xSum;
        double meanC = 0, meanP = 0;
        for (var i = 0; i < n; i++) { meanC += x[i] * (double)fit[i].Cod; meanP += x[i] * fit[i].Delivered; }
        meanC /= xSum; meanP /= xSum;

        // Weighted least squares, slope = Σw·dx·(y − mean) / Σw·dx², computed for COD amount and
        // delivered count in the same pass.
        double coefC = 0, coefP = 0, den = 0;
        for (var i = 0; i < n; i++)
        {
            var dx = i - meanX;
            coefC += x[i] * dx * ((double)fit[i].Cod - meanC);
            coefP += x[i] * dx * (fit[i].Delivered - meanP);
            den += x[i] * dx * dx;
        }
        // A zero denominator, or a non-finite result below, falls back to a flat trend.
        var slopeC = den == 0 ? 0 : coefC / den;
        var slopeP = den == 0 ? 0 : coefP / den;
        if (!double.IsFinite(slopeC)) slopeC = 0;
        if (!double.IsFinite(slopeP)) slopeP = 0;

        // Anchor the line at the recency-weighted centroid, not the last fitted month.
        var intercC = meanC - slopeC * meanX;
        var intercP = meanP - slopeP * meanX;
        var xs = Enumerable.Range(0, n).Select(i => (double)i).ToArray();
        var ys = fit.Select(f => (double)f.Cod).ToArray();

        // Fit quality: mean absolute % residual of each month against a line fitted without it.
        var ape = 0d; var apeN = 0;
        for (var i = 0; i < n; i++)
        {
            var actual = ys[i];
            // Months with no positive COD amount are skipped, because the error divides by the
            // actual value.
            if (actual <= 0) continue;
            // WeightedFit's result is read as (slope, intercept) over the remaining positions,
            // values and weights.
            var (ia, ib) = WeightedFit(xs.Where((_, ix) => ix != i).ToArray(),
                                       ys.Where((_, ix) => ix != i).ToArray(),
                                       x.Where((_, ix) => ix != i).ToArray());
            var yhat = ib + ia * xs[i];
            ape += Math.Abs(actual - yhat) / actual;
            apeN++;
        }
        // A mean error of 0.12 gives 88. The score is clamped to 0–99, and no scored month gives
        // 0.
        var accuracy = apeN == 0 ? 0d : Math.Max(0, Math.Min(99, 100 * (1 - ape / apeN)));

        // Seasonal factors: ratio of actual COD to the local (unseasonalised) trend level.
        var seasonal = false;
        var factor = new Dictionary<int, double>();
        // Requires at least twelve history months, counting a partial current month.
        if (history.Count >= 12)
        {
            var histOffset = history.Count - fit.Count;
            var samples = new Dictionary<int, List<double>>();
            for (var hi = 0; hi < history.Count; hi++)
            {
                // Counts positions back from the end of history onto the fit's axis. With 14
                // months and n = 6, the first month gets -8.
                var idx = hi - histOffset;
                var localLevel = intercC + slopeC * idx;
                if (localLevel <= 0) continue;
                var r = (double)history[hi].Cod / localLevel;
                // Ratios that are non-finite or outside (0, 3] are dropped. A calendar month needs
                // two samples for a factor, and seasonality needs three such months.
                if (!double.IsFinite(r) || r <= 0 || r > 3) continue;
                if (!samples.TryGetValue(history[hi].M, out var list))
                    samples[history[hi].M] = list = new List<double>();
                list.Add(r);
            }
            foreach (var (m, list) in samples)
                if (list.Count >= 2) factor[m] = list.Average();
            seasonal = factor.Count >= 3;
        }

        var projection = new List<ForecastProjectionDto>(3);
        // Damps short fits: n = 2 keeps half the slope, n = 3 three quarters, and four or more the
        // full slope.
        var coefRatio = n >= 4 ? 1.0 : 0.5 + 0.25 * (n - 2);
        var trendC = slopeC * coefRatio;
        var trendP = slopeP * coefRatio;
        var lastHist = history[history.Count - 1];
        var lastMonth = new DateOnly(lastHist.Y, lastHist.M, 1);
        // Starts from the line's value at the newest fitted month.
        var levelC = intercC + slopeC * (n - 1);
        var levelP = intercP + slopeP * (n - 1);
        double decayWeight = 1;
        // A partial current-month row (in-progress month) consumes one step of the decay so
        // the first forecast cell isn't double-weighted.
        var hasPartialCurrent = history[history.Count - 1].Y == todayDhaka.Year
            && history[history.Count - 1].M == todayDhaka.Month;
        for (var s = 0; s < (hasPartialCurrent ? 1 : 0); s++)
        {
            decayWeight *= 0.9;
            levelC += trendC * decayWeight;
            levelP += trendP * decayWeight;
        }
        // The three months add 0.9, 0.81 and 0.729 of the trend, or 0.81, 0.729 and 0.6561 after a
        // partial month's step. Labels follow the last history month.
        for (var step = 1; step <= 3; step++)
        {
            lastMonth = lastMonth.AddMonths(1);
            decayWeight *= 0.9;
            levelC += trendC * decayWeight;
            levelP += trendP * decayWeight;
            // The COD amount is floored at zero before that calendar month's factor scales it.
            var cod = Math.Max(0, levelC);
            if (seasonal && factor.TryGetValue(lastMonth.Month, out var f)) cod *= f;
            projection.Add(new ForecastProjectionDto(
                $"{lastMonth:yyyy-MM}",
                (decimal)cod,
                Math.Max(0, (int)Math.Round(levelP))));
        }

        // Fit holds at most six months, so "trend" marks a full six-month fit.
        return new ForecastDto(historyDto, projection,
            n >= 6 ? "trend" : "trend-short",
            Math.Round(accuracy, 1), seasonal);
    }
}
