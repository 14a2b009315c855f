/*
 * Builds a per-lot board of purchases for a date window and branch. It loads the newest lots,
 * their supplier, product and unit names, and the full stock-movement history of every product
 * they contain. It replays that history per product, first in first out: inflows queue as buckets,
 * and outflows drain the oldest buckets. Sales and write-offs are tallied on the bucket of the lot
 * they drained. The tallies are then summed per lot and rounded into rows. The board also carries
 * a separate expense total for the window.
 */
using BusinessPlatform.Application;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>ديفتر الدُفعات — انظر <see cref="ILotBoardService"/>.</summary>
public sealed partial class LotBoardService : ILotBoardService
{
    /// <summary>
    /// One outflow: Qty is the positive quantity removed, Value is the sale value per base unit,
    /// and Kind holds the movement type as an int.
    /// </summary>
    private sealed record Ev(DateOnly Date, DateTimeOffset At, decimal Qty, decimal Value, int Kind, decimal SaleCost = 0m, bool Damaged = false);

    /// <summary>مخزون دُفعة لم يُفصَّل بعدُ إلى مُباع/تالف (يُصرَف عند حدث الفصل).</summary>
    private sealed class Bucket
    {
        /// <summary>
        /// Left starts at the full inflow quantity. Per-lot accumulators in totals are built with
        /// zero quantity and cost, and only their counters are summed into.
        /// </summary>
        public Bucket(Guid? purchaseId, decimal qty, decimal unitCost)
        {
            PurchaseId = purchaseId;
            UnitCost = unitCost;
            Left = qty;
        }
        public Guid? PurchaseId { get; }
        public decimal UnitCost { get; }
        public decimal Left { get; set; }
        public decimal Sold { get; set; }
        public decimal Value { get; set; }
        public decimal Lost { get; set; }
        public decimal SaleCost { get; set; }
    }

    private readonly AppDbContext _db;
    private readonly IBranchAccess _branchAccess;

    /// <summary>
    /// Default lot count used by the three-argument overload.
    /// </summary>
    private const int MaxLots = 20;

    /// <summary>
    /// Fixed offset added to a movement's UTC time before its calendar date is taken.
    /// </summary>
    private static readonly TimeSpan LocalOffset = TimeSpan.FromHours(6);

    public LotBoardService(AppDbContext db, IBranchAccess branchAccess)
    {
        _db = db;
        _branchAccess = branchAccess;
    }

    public Task<LotBoard> GetAsync(DateOnly from, DateOnly to, CancellationToken ct)
        => GetAsync(from, to, MaxLots, ct);

    /// <summary>
    /// The lots bought in the window, newest first. Each product's stock events are replayed in
    /// time order, first in first out: what a sale or a write-off takes comes out of the oldest
    /// stock still left, and is counted on the lot that stock came in with.
    /// </summary>
    public async Task<LotBoard> GetAsync(DateOnly from, DateOnly to, int maxLots, CancellationToken ct)
    {
        // A null FilterBranchId leaves lots and expenses unfiltered by branch.
        Guid? branch = (await _branchAccess.GetAsync(ct)).FilterBranchId;
        var lots = await _db.Purchases.AsNoTracking()
            .Where(p => p.Date >= from && p.Date <= to && p.Status != DocumentStatus.Cancelled
                && (!branch.HasValue || p.BranchId == branch))
            .OrderByDescending(p => p.Date).ThenByDescending(p => p.Number)
            .Take(Math.Max(0, maxLots))
            .Select(p => new
            {
                p.Id, p.Number, p.Date, p.PartyId, p.ExtraCostTotal,
                Lines = p.Lines.Select(l => new { l.ProductId, l.UnitId, l.Qty, l.QtyBase, l.LineTotal }).ToList(),
            })
            .ToListAsync(ct);
        // Computed before the early return, so an empty board still reports the window's expenses.
        var expenses = R2(await ExpensesAsync(branch, from, to, ct));
        if (lots.Count == 0) return new LotBoard(from, to, [], expenses);

        var lotIds = lots.Select(l => l.Id).ToHashSet();
        var productIds = lots.SelectMany(l => l.Lines).Select(l => l.ProductId).Distinct().ToList();
        var partyIds = lots.Select(l => l.PartyId).Distinct().ToList();
        var suppliers = await _db.Parties.AsNoTracking().Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var products = await _db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name }).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var unitIds = lots.SelectMany(l => l.Lines).Select(l => l.UnitId).Distinct().ToList();
        var units = await _db.Units.AsNoTracking().Where(u => unitIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Symbol, ct);

        // Every movement of these products is loaded, of any date, because FIFO needs all stock
        // that entered before and after each lot.
        var moves = await _db.StockMovements.AsNoTracking()
            .Where(m => productIds.Contains(m.ProductId))
            .OrderBy(m => m.OccurredAtUtc)
            .Select(m => new { m.ProductId, m.MovementType, m.QtyBaseDelta, m.UnitCost, m.OccurredAtUtc, m.SourceDocumentType, m.SourceDocumentId, m.SourceLineId })
            .ToListAsync(ct);
        // Only sale lines are fetched, to turn each sale movement into a value per base unit.
        var saleLineIds = moves.Where(m => m.MovementType == StockMovementType.Sale && m.SourceLineId != null)
            .Select(m => m.SourceLineId!.Value).Distinct().ToList();
        var saleLines = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => saleLineIds.Contains(l.Id))
            .Select(l => new { l.Id, l.QtyBase, l.LineTotal })
            .ToDictionaryAsync(l => l.Id, ct);

        // Each product's stock, oldest first. Stock that came in with a lot of the board carries
        // that lot's id; any other stock carries none.
        var totals = new Dictionary<Guid, Bucket>();
        var lostCosts = new Dictionary<Guid, decimal>();
        foreach (var g in moves.GroupBy(m => m.ProductId))
        {
            var queue = new List<Bucket>();
            foreach (var m in g)
            {
                if (m.QtyBaseDelta > 0)
                {
                    // Inflows from a lot not on the board, or not from a purchase, still queue
                    // with no lot id. They are consumed first when older, but they are never
                    // totalled.
                    Guid? lot = m.MovementType == StockMovementType.Purchase && m.SourceDocumentId is { } pid && lotIds.Contains(pid) ? pid : null;
                    queue.Add(new Bucket(lot, m.QtyBaseDelta, m.UnitCost));
                    continue;
                }

                // Sale value per base unit is LineTotal / QtyBase, for example 300 / 15 = 20. It
                // is 0 when the line is missing or QtyBase is zero, which avoids division by zero.
                var ev = new Ev(DateOnly.FromDateTime(m.OccurredAtUtc.ToOffset(LocalOffset).DateTime), m.OccurredAtUtc, -m.QtyBaseDelta,
                    m.MovementType == StockMovementType.Sale && m.SourceLineId is { } sl && saleLines.TryGetValue(sl, out var line) && line.QtyBase != 0
                        ? line.LineTotal / line.QtyBase : 0m,
                    (int)m.MovementType, Damaged: m.MovementType is StockMovementType.AdjustmentOut or StockMovementType.ShortfallSettle);
                // If the outflow exceeds all stock still queued, the rest of it is counted on no
                // bucket.
                var left = ev.Qty;
                foreach (var b in queue.Where(b => b.Left > 0))
                {
                    if (left <= 0) break;
                    var n = Math.Min(b.Left, left);
                    left -= n;
                    // Only sales and damage outflows (AdjustmentOut, ShortfallSettle) are tallied.
                    // Other outflows just reduce stock. Example: lots of 10 at cost 5 and then 10
                    // at cost 6, and a sale of 15 at 20 each. The first bucket gets Sold 10, Value
                    // 200 and SaleCost 50. The second gets Sold 5, Value 100 and SaleCost 30.
                    if (ev.Kind == (int)StockMovementType.Sale || ev.Damaged)
                    {
                        Take(b, n, ev.Damaged, ev.Value);
                        // Damaged stock adds no sale cost; its cost is added to lostCosts from the
                        // bucket's unit cost.
                        b.SaleCost += ev.Damaged ? 0m : n * b.UnitCost;
                    }
                    else
                    {
                        b.Left -= n;
                    }
                }
            }

            // Buckets of the same lot are merged across products, so a lot with several lines
            // yields one total.
            foreach (var b in queue.Where(b => b.PurchaseId is not null))
            {
                if (!totals.TryGetValue(b.PurchaseId!.Value, out var t))
                    totals[b.PurchaseId.Value] = t = new Bucket(b.PurchaseId, 0m, 0m);
                t.Left += b.Left;
                t.Sold += b.Sold;
                t.Value += b.Value;
                t.Lost += b.Lost;
                t.SaleCost += b.SaleCost;
                // Lost cost uses each bucket's own unit cost, because costs differ between
                // products of one lot.
                lostCosts[b.PurchaseId.Value] = lostCosts.GetValueOrDefault(b.PurchaseId.Value) + b.Lost * b.UnitCost;
            }
        }

        var rows = lots.Select(l =>
        {
            // A lot with no stock movements shows zero for sold, lost and left.
            var t = totals.GetValueOrDefault(l.Id) ?? new Bucket(l.Id, 0m, 0m);
            var cost = R2(l.Lines.Sum(x => x.LineTotal));
            var sales = R2(t.Value);
            var costOfSold = R2(t.SaleCost);
            var lostCost = R2(lostCosts.GetValueOrDefault(l.Id));
            // Lines with the same product and unit are merged, and their quantity is in the
            // purchase unit, not the base unit. Missing names become "".
            var items = l.Lines.GroupBy(x => new { x.ProductId, x.UnitId })
                .Select(x => new LotItem(x.Key.ProductId, products.GetValueOrDefault(x.Key.ProductId, ""),
                    units.GetValueOrDefault(x.Key.UnitId, ""), R3(x.Sum(y => y.Qty))))
                .ToList();
            return new LotRow(l.Id, l.Number, l.Date, suppliers.GetValueOrDefault(l.PartyId, ""), items,
                R3(l.Lines.Sum(x => x.QtyBase)), cost, R2(l.ExtraCostTotal), R3(t.Sold), sales, costOfSold,
                R3(t.Lost), lostCost, R3(t.Left), R2(sales - costOfSold - lostCost - l.ExtraCostTotal));
        }).ToList();

        return new LotBoard(from, to, rows, expenses);
    }

    /// <summary>
    /// Moves n units out of the bucket's remaining stock, counting them as lost or as sold at
    /// unitValue each.
    /// </summary>
    private static void Take(Bucket b, decimal n, bool lost, decimal unitValue)
    {
        b.Left -= n;
        if (lost) b.Lost += n;
        else { b.Sold += n; b.Value += n * unitValue; }
    }

    /// <summary>
    /// المصروفات في المدى: قيود المصروف النقديّ زائداً تكلفة البيع للفواتير المعتمدة.
    /// </summary>
    private async Task<decimal> ExpensesAsync(Guid? branch, DateOnly from, DateOnly to, CancellationToken ct)
        => (await _db.CashbookEntries.AsNoTracking()
            .Where(e => (!branch.HasValue || e.BranchId == branch)
                && e.Date >= from && e.Date <= to
                && e.Kind == CashbookKind.Expense && e.Status != DocumentStatus.Cancelled)
            .SumAsync(e => (decimal?)e.Amount, ct) ?? 0m)
        + (await _db.SalesInvoices.AsNoTracking()
            .Where(i => (!branch.HasValue || i.BranchId == branch)
                && i.Date >= from && i.Date <= to
                && i.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Draft && i.SaleCostTotal > 0)
            .SumAsync(i => (decimal?)i.SaleCostTotal, ct) ?? 0m);

    /// <summary>
    /// Rounds half away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Quantities keep three places, for example 1.0005 becomes 1.001.
    /// </summary>
    private static decimal R3(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);
}
