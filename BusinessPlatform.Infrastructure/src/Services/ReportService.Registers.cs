/*
 * Narrows stock movements by optional product, store scope, movement type and inclusive UTC day
 * bounds, sums register rows into report totals, and fits weighted regression lines. The movement
 * query is returned unexecuted so callers can compose further on it.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Financial reports — tenant + branch scoped at the query level.</summary>
public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Each money column is summed independently across rows, so an empty list yields all-zero
    /// totals.
    /// </summary>
    private static DocumentRegisterReport BuildRegister(DateOnly from, DateOnly to,
        List<DocumentRegisterRow> rows) =>
        new(from, to, rows,
            rows.Sum(r => r.SubTotal), rows.Sum(r => r.Discount), rows.Sum(r => r.Tax),
            rows.Sum(r => r.GrandTotal), rows.Sum(r => r.Paid), rows.Sum(r => r.Due),
            rows.Sum(r => r.Charges), rows.Sum(r => r.RoundOff), rows.Sum(r => r.Reimbursable));

    // ---------- Register reports (one tagged grid) ----------

    private async Task<IQueryable<StockMovement>> FilteredMovementsAsync(Guid? productId,
        Guid? warehouseId, StockMovementType? type, DateOnly? from, DateOnly? to,
        CancellationToken ct)
    {
        await ScopeBranchAsync(ct);
        IQueryable<StockMovement> q = _db.StockMovements.AsNoTracking();
        if (productId is Guid pid)
            q = q.Where(m => m.ProductId == pid);
        var stores = StoreScope(warehouseId);
        // A null store scope applies no warehouse filter.
        if (stores != null)
            q = q.Where(m => stores.Contains(m.WarehouseId));
        if (type is StockMovementType t)
            q = q.Where(m => m.MovementType == t);
        if (from is DateOnly f)
        {
            // The lower bound is midnight UTC at the start of the from day, inclusive.
            var fUtc = new DateTimeOffset(f.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            q = q.Where(m => m.OccurredAtUtc >= fUtc);
        }
        if (to is DateOnly d)
        {
            // TimeOnly.MaxValue is 23:59:59.9999999, so the whole to day is included.
            var tUtc = new DateTimeOffset(d.ToDateTime(TimeOnly.MaxValue), TimeSpan.Zero);
            q = q.Where(m => m.OccurredAtUtc <= tUtc);
        }
        return q;
    }

    /// <summary>Weighted least-squares line through (xs, ys); returns slope and intercept.</summary>
    private static (double, double) WeightedFit(double[] xs, double[] ys, double[] ws)
    {
        var wSum = ws.Sum();
        // With no positive weight or no points, this falls back to a flat line at the unweighted
        // mean of ys.
        if (wSum <= 0 || xs.Length == 0)
            return (0, ys.Length != 0 ? ys.Average() : 0);
        // For example, xs {0,2} with weights {1,3} gives xMean (0+6)/4 = 1.5.
        var xMean = xs.Zip(ws, (x, w) => x * w).Sum() / wSum;
        var yMean = ys.Zip(ws, (y, w) => y * w).Sum() / wSum;
        double num = 0, den = 0;
        for (var i = 0; i < xs.Length; i++)
        {
            var dx = xs[i] - xMean;
            num += ws[i] * dx * (ys[i] - yMean);
            den += ws[i] * dx * dx;
        }
        // All xs equal makes den zero, giving a horizontal line rather than a division error.
        var slope = den == 0 ? 0 : num / den;
        if (!double.IsFinite(slope))
            slope = 0;
        // The intercept makes the line pass through the weighted mean point.
        return (slope, yMean - slope * xMean);
    }
}
