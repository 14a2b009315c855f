using BusinessPlatform.Domain.Enums;
using System.Text.Encodings.Web;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<SalesForecastDto> SalesForecastAsync(CancellationToken ct)
    {
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        var thisMonth = new DateOnly(today.Year, today.Month, 1);
        var windowStart = thisMonth.AddMonths(-12);

        await ScopeBranchAsync(ct);

        // Period-earned net revenue per month. A delivered invoice takes its
        // DeliveredOn month; an undelivered one counts on its order date
        // (see SalesEarned). Returns are folded in when they are issued.
        var invoices = await _db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(SalesEarned.Between(windowStart, today))
            .GroupBy(i => new { Year = (i.DeliveredOn ?? i.Date).Year, Month = (i.DeliveredOn ?? i.Date).Month })
            .Select(g => new
            {
                g.Key.Year,
                g.Key.Month,
                Amount = g.Sum(i => i.GrandTotal - i.ReimbursableTotal - i.ConsignmentTotal),
                Orders = g.Count()
            })
            .ToListAsync(ct);

        // Returns issued per month, keyed by issue month.
        var returns = await _db.SalesReturns.AsNoTracking()
            .Where(live => live.Status != DocumentStatus.Cancelled)
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(r => r.Status != DocumentStatus.Cancelled && r.Date >= windowStart)
            .GroupBy(r => new { r.Date.Year, r.Date.Month })
            .Select(g => new { g.Key.Year, g.Key.Month, Amount = g.Sum(r => r.GrandTotal) })
            .ToListAsync(ct);

        // A return month that has no invoices is not added to history, because only invoice months
        // drive the list.
        var retMap = returns.ToDictionary(x => (x.Year, x.Month), x => x.Amount);

        var hist = invoices
            .Select(x => new
            {
                x.Year,
                x.Month,
                Net = x.Amount - retMap.GetValueOrDefault((x.Year, x.Month)),
                x.Orders
            })
            .OrderBy(x => x.Year).ThenBy(x => x.Month)
            .ToList();
        // More than 12 groups can appear when grouping by delivery month reaches outside the
        // window, so only the latest 12 are kept.
        if (hist.Count > 12) hist = hist.TakeLast(12).ToList();

        var months = hist
            .Select(x => new SalesForecastMonthDto(
                $"{x.Year}-{x.Month:D2}", x.Net, x.Orders))
            .ToList();

        // Only positive-net months feed the trend. Fewer than two such months gives no projection,
        // and the history is still returned.
        var fit = hist.Where(h => h.Net > 0).TakeLast(6).ToList();
        if (fit.Count < 2)
            return new SalesForecastDto(months, Array.Empty<SalesForecastProjectionDto>(), "insufficient", 0, false);

        // ---- Exponentially weighted least squares over the recent months ----
        // Weight 0.6^age (age 0 = the most recent fit month), so newer
        // months dominate while a single odd month can't swing the line.
        var n = fit.Count;
        var w = new double[n];
        double wSum = 0;
        for (var t = 0; t < n; t++)
        {
            // Weights are 0.6^age. For n=3 this gives 0.36, 0.6 and 1, so the newest month carries
            // about half of the total weight.
            w[t] = Math.Pow(0.6, n - 1 - t);
            wSum += w[t];
        }

        double tBar = 0;
        for (var t = 0; t < n; t++) tBar += w[t] * t;
        tBar /= wSum;
        double mean = 0, meanN = 0;
        for (var t = 0; t < n; t++)
        {
            mean += w[t] * (double)fit[t].Net;
            meanN += w[t] * fit[t].Orders;
        }
        mean /= wSum;
        meanN /= wSum;

        double sxy = 0, sxyN = 0, sxx = 0;
        for (var t = 0; t < n; t++)
        {
            var dt = t - tBar;
            sxy += w[t] * dt * ((double)fit[t].Net - mean);
            sxyN += w[t] * dt * (fit[t].Orders - meanN);
            sxx += w[t] * dt * dt;
        }
        // sxx is zero only when the weights all sit on one point. With n ≥ 2 this does not happen,
        // and the checks here keep any NaN or infinity out of the output.
        var slope = sxx == 0 ? 0 : sxy / sxx;
        var slopeN = sxx == 0 ? 0 : sxyN / sxx;
        if (!double.IsFinite(slope)) slope = 0;
        if (!double.IsFinite(slopeN)) slopeN = 0;

        var intercept = mean - slope * tBar;
        var interceptN = meanN - slopeN * tBar;

        // ---- Accuracy: leave each fit month out, refit, and score the miss ----
        var ts = Enumerable.Range(0, n).Select(t => (double)t).ToArray();
        var ys = fit.Select(h => (double)h.Net).ToArray();
        double errSum = 0;
        var errCount = 0;
        for (var i = 0; i < n; i++)
        {
            var actual = ys[i];
            // Leave-one-out scoring: each month is predicted by a fit over the other months, with
            // their original weights. The score is 100 minus the mean absolute percentage miss,
            // clamped to 0–99.
            if (actual <= 0) continue;
            var (fitFirst, fitSecond) = WeightedFit(
                ts.Where((_, j) => j != i).ToArray(),
                ys.Where((_, j) => j != i).ToArray(),
                w.Where((_, j) => j != i).ToArray());
            errSum += Math.Abs(actual - (fitSecond + fitFirst * ts[i])) / actual;
            errCount++;
        }
        var fitAccuracy = errCount == 0 ? 0 : Math.Max(0, Math.Min(99, 100 * (1 - errSum / errCount)));

        // ---- Seasonality: per calendar month, the average ratio of that month ----
        // to the trend line, over the full year of history (not only the fit
        // window). Capped to keep one freak month from swinging a 3-month forecast.
        var useSeasonal = false;
        var seasonal = new Dictionary<int, double>();
        if (hist.Count >= 12)
        {
            var startIdx = hist.Count - fit.Count;
            var byMonth = new Dictionary<int, List<double>>();
            for (var i = 0; i < hist.Count; i++)
            {
                // History index i maps onto fit coordinates by offsetting from the first fit
                // month. The offset assumes the fit months are the last fit.Count entries of hist,
                // and that holds only when every month counted into fit is positive.
                var fittedAmt = intercept + slope * (i - startIdx);
                if (fittedAmt <= 0) continue;
                var ratio = (double)hist[i].Net / fittedAmt;
                // Ratios above 3 or at or below 0 are dropped. A calendar month needs at least one
                // surviving ratio to get a factor, and at least three factors are needed before
                // seasonality is applied at all.
                if (!double.IsFinite(ratio) || ratio <= 0 || ratio > 3) continue;
                if (!byMonth.TryGetValue(hist[i].Month, out var list))
                    byMonth[hist[i].Month] = list = new List<double>();
                list.Add(ratio);
            }
            foreach (var (key, list) in byMonth)
                if (list.Count >= 1) seasonal[key] = list.Average();
            useSeasonal = seasonal.Count >= 3;
        }

        // ---- Project the next three calendar months ----
        // Sales revenue is the primary output: a decaying-trend slope from the
        // last fit month, scaled by the seasonal factor when enough months have
        // one. Order count is a secondary series driven by its own trend line.
        var projections = new List<SalesForecastProjectionDto>(3);
        // A dampen of 0.5 for n=2, 0.75 for n=3, and 1.0 from n=4. This scales only the projected
        // slope, not the fitted line or the seasonal ratios.
        var dampen = n >= 4 ? 1.0 : 0.5 + 0.25 * (n - 2); // shrink the slope when history is thin
        var slopeU = slope * dampen;
        var slopeNU = slopeN * dampen;

        var lastIdx = hist[^1];
        var cursor = new DateOnly(lastIdx.Year, lastIdx.Month, 1);
        // Both anchors are the trend value at the last fit month.
        var baseV = intercept + slope * (n - 1);
        var baseVN = interceptN + slopeN * (n - 1);
        double decayIdx = 1, accV = 0, accN = 0;
        // When the latest history month is the current month, the trend is advanced one more
        // decayed step first. That way the first projected month is next month, continuing from an
        // in-progress month rather than from a completed one.
        if (lastIdx.Year == today.Year && lastIdx.Month == today.Month)
        {
            for (var s = 0; s < 1; s++)
            {
                decayIdx *= 0.9;
                accV += slopeU * decayIdx;
                accN += slopeNU * decayIdx;
            }
        }

        // Each month adds slope × 0.9^k to a running total, so the trend flattens. With slopeU 100
        // and no current-month step, the adds are 90, 81 and 72.9, giving base+90, base+171 and
        // base+243.9.
        for (var s = 1; s <= 3; s++)
        {
            cursor = cursor.AddMonths(1);
            decayIdx *= 0.9;
            accV += slopeU * decayIdx;
            accN += slopeNU * decayIdx;

            var vCore = Math.Max(0.0, baseV + accV);
            var factor = 1.0;
            if (useSeasonal && seasonal.TryGetValue(cursor.Month, out var f)) factor = f;

            projections.Add(new SalesForecastProjectionDto(
                $"{cursor:yyyy-MM}",
                (decimal)(vCore * factor),
                Math.Max(0, (int)Math.Round(baseVN + accN))));
        }

        // Six or more fit months are labelled "trend". Anything shorter is marked as less
        // reliable.
        var baseConfidence = n >= 6 ? "trend" : "trend-short";

        return new SalesForecastDto(months, projections, baseConfidence, Math.Round(fitAccuracy, 1), useSeasonal);
    }
}
