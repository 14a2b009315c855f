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
    /// One event on a lot's timeline; Kind is compared only in code not shown here, and SaleCost
    /// and Damaged default to zero and false.
    /// </summary>
    private sealed record Ev(DateOnly Date, DateTimeOffset At, decimal Qty, decimal Value, int Kind, decimal SaleCost = 0m, bool Damaged = false);

    /// <summary>مخزون دُفعة لم يُفصَّل بعدُ إلى مُباع/تالف (يُصرَف عند حدث الفصل).</summary>
    private sealed class Bucket
    {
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
    /// Default upper bound on lots returned when the caller gives no limit.
    /// </summary>
    private const int MaxLots = 20;

    /// <summary>
    /// Fixed six-hour offset used as local time; it does not follow any time-zone rules.
    /// </summary>
    private static readonly TimeSpan LocalOffset = TimeSpan.FromHours(6);

    public LotBoardService(AppDbContext db, IBranchAccess branchAccess)
    {
        _db = db;
        _branchAccess = branchAccess;
    }

    /// <summary>
    /// Uses the default cap of MaxLots lots.
    /// </summary>
    public Task<LotBoard> GetAsync(DateOnly from, DateOnly to, CancellationToken ct)
        => GetAsync(from, to, MaxLots, ct);

    /// <summary>
    /// Moves n units out of the bucket's stock: lost units add only to Lost, sold units add to Sold
    /// and to Value at n × unitValue, e.g. 2.5 sold at 40 adds 100.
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
                && e.Kind == CashbookKind.Expense && e.Status != CashbookStatus.Cancelled)
            .SumAsync(e => (decimal?)e.Amount, ct) ?? 0m)
        + (await _db.SalesInvoices.AsNoTracking()
            .Where(i => (!branch.HasValue || i.BranchId == branch)
                && i.Date >= from && i.Date <= to
                && i.DeliveryStage == DeliveryStage.CostLocked && i.SaleCostTotal > 0)
            .SumAsync(i => (decimal?)i.SaleCostTotal, ct) ?? 0m);

    /// <summary>
    /// Rounds half away from zero, so 2.345 becomes 2.35 rather than the banker's 2.34.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    private static decimal R3(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);
}
