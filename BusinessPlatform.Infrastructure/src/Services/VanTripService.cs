/*
 * Runs van sales trips: it lists them a page at a time, starts them, adds goods to them, and
 * previews or performs their settlement. Start, top-up and settle each run inside
 * UnitOfWork.InTransactionAsync so their writes commit as one unit. Start also goes through
 * Idempotency, keyed by the input's ClientRef and "van.start". Top-ups move stock from the trip's
 * source warehouse to its van warehouse through the transfer service. Preview and settle both rely
 * on a SettlePlan built by PlanAsync, and every returned trip is turned into a DTO by ToDtoAsync.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class VanTripService : IVanTripService
{
    internal const string VanTagPrefix = "[SR:";

    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IStockTransferService _transfers;
    private readonly IInventoryAdjustmentService _adjustments;
    private readonly IPaymentService _payments;
    private readonly ICatalogService _catalog;
    private readonly IEmployeePayService _pay;

    public VanTripService(
        AppDbContext db, INumberingService numbering,
        IStockTransferService transfers, IInventoryAdjustmentService adjustments,
        IPaymentService payments, ICatalogService catalog, IEmployeePayService pay)
    {
        _db = db;
        _numbering = numbering;
        _transfers = transfers;
        _adjustments = adjustments;
        _payments = payments;
        _catalog = catalog;
        _pay = pay;
    }

    public async Task<PagedResult<VanTripDto>> ListAsync(PageRequest page, CancellationToken ct)
    {
        // No tracking is needed, because rows are only read to build DTOs.
        var q = _db.VanTrips.AsNoTracking();
        if (page.From is { } from) q = q.Where(t => t.Date >= from);
        if (page.To is { } to)    q = q.Where(t => t.Date <= to);

        // The count is taken before Skip/Take, so the total covers every trip in the date filter,
        // not just this page.
        var total = await q.CountAsync(ct);
        // Number breaks ties between trips on the same date, which keeps the order stable across
        // pages. For example, page 3 with size 20 skips 40 rows.
        var rows = await q.OrderByDescending(t => t.Date).ThenByDescending(t => t.Number)
            .Skip((page.NormalizedPage - 1) * page.PageSize).Take(page.PageSize).ToListAsync(ct);

        var dtos = new List<VanTripDto>(rows.Count);
        // The calls are awaited one after another because a DbContext cannot run queries at the
        // same time. Each row costs two name lookups.
        foreach (var t in rows) dtos.Add(await ToDtoAsync(t, ct));
        return new PagedResult<VanTripDto>(dtos, total, page.NormalizedPage, page.PageSize);
    }

    /// <summary>Start a trip — open the truck and send it off with goods.</summary>
    public Task<Result<VanTripDto>> StartAsync(StartVanTrip input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token =>
            Idempotency.IdempotentAsync(_db, input.ClientRef, "van.start", t => StartCoreAsync(input, t), token), ct);

    /// <summary>Add goods to a live trip from the same warehouses.</summary>
    public Task<Result<VanTripDto>> TopUpAsync(Guid id, IReadOnlyList<VanTripLineInput> lines, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // This query is tracked, unlike the read paths, because it runs inside the write
            // transaction.
            var trip = await _db.VanTrips.FirstOrDefaultAsync(t => t.Id == id, token);
            if (trip is null) return Result.Failure<VanTripDto>(Error.NotFound("Trip not found."));
            // Only open trips accept more goods.
            if (trip.Status != VanTripStatus.Open)
                return Error.Conflict("This trip is already closed.", null);

            // Empty input and any zero or negative quantity are rejected before any catalog
            // lookup.
            if (lines is null || lines.Count == 0 || lines.Any(l => l.QtyBase <= 0))
                return Error.Validation("Add the goods and quantities.");

            var goods = await LoadLinesAsync(lines, token);
            if (goods.IsFailure) return goods.Error;

            // The transfer is dated with the business's current day, not taken from the input.
            var (today, _) = await BusinessClock.TodayAsync(_db, token);
            var move = await _transfers.CreateAsync(new CreateTransfer(
                trip.SourceWarehouseId, trip.VanWarehouseId, today, goods.Value,
                "Van trip " + trip.Number + " — more goods", default), token);
            if (move.IsFailure) return move.Error;

            // The trip row itself is not changed here. The DTO is rebuilt from its stored totals.
            return await ToDtoAsync(trip, token);
        }, ct);

    public Task<Result<VanTripDto>> SettleAsync(Guid id, SettleVanTrip input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => SettleCoreAsync(id, input, token), ct);

    /// <summary>
    /// Runs without a transaction or tracking, so it computes the same plan as settle but writes
    /// nothing in this method.
    /// </summary>
    public async Task<Result<VanSettlePreviewDto>> PreviewSettleAsync(Guid id, SettleVanTrip input, CancellationToken ct)
    {
        var trip = await _db.VanTrips.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id, ct);
        if (trip is null) return Error.NotFound("Trip not found.");
        if (trip.Status != VanTripStatus.Open)
            return Error.Conflict("This trip is already settled or cancelled.", null);

        var plan = await PlanAsync(trip, input, ct);
        if (plan.IsFailure) return plan.Error;
        var p = plan.Value;

        // Missing goods count as sold only in Sellable mode. Missing goods worth 150 show 150 as
        // sold, and any other mode shows 0.
        var settledSold = p.Mode == VanMissingGoods.Sellable
            ? p.MissingValue
            : 0m;

        return new VanSettlePreviewDto(p.Missing, p.MissingValue, p.Mode, settledSold,
            p.Basis, p.CommissionBase, input.CommissionPercent, p.CommissionAmount);
    }

    /// <summary>
    /// If no account matches, FirstOrDefaultAsync returns 0 for the decimal balance.
    /// </summary>
    private Task<decimal> BagAsync(Guid accountId, CancellationToken ct)
        => _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.Id == accountId)
            .Select(a => a.CurrentBalance).FirstOrDefaultAsync(ct);

    private async Task<VanTripDto> ToDtoAsync(VanTrip t, CancellationToken ct)
    {
        // IgnoreQueryFilters drops every global filter. The explicit CurrentBusinessId condition
        // puts back the business scope, so names still resolve for records the other filters would
        // hide.
        var employee = await _db.Employees.AsNoTracking().IgnoreQueryFilters()
            .Where(z => z.BusinessId == _db.CurrentBusinessId)
            .Where(e => e.Id == t.EmployeeId)
            .Select(e => e.FullName).FirstOrDefaultAsync(ct);
        var van = await _db.Warehouses.AsNoTracking().IgnoreQueryFilters()
            .Where(z => z.BusinessId == _db.CurrentBusinessId)
            .Where(w => w.Id == t.VanWarehouseId)
            .Select(w => w.Name).FirstOrDefaultAsync(ct);

        // A dash stands in when the employee or van name is not found.
        return new VanTripDto(t.Id, t.Number, t.Date, t.EmployeeId, employee ?? "—",
            t.VanWarehouseId, van ?? "—", t.CashAccountId, t.Status,
            t.SalesTotal, t.CashDeposited, t.CommissionAmount, t.CashShort);
    }

    /// <summary>
    /// Carries the results of one planning pass, so the preview and the settlement use the same
    /// missing-goods and commission figures.
    /// </summary>
    private sealed record SettlePlan(
        List<VanMissingItemDto> Missing, decimal MissingValue, VanMissingGoods Mode,
        VanCommissionBasis Basis, decimal CommissionBase, decimal CommissionAmount, TripSales Sales);

    private sealed partial record TripSales;
}
